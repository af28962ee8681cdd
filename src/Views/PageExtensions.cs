/*
 * Builds UI in code over existing pages. An alert is added as the last child of a page's root grid
 * and spans all its rows and columns so it covers the page; ShowAlert's alert removes itself when
 * one of its buttons is pressed. RootGrid accepts a Page or a window-like ContentControl and looks
 * through a window to the Page it shows, so both alert methods need that content to be a Grid. The
 * filter menu is a ContextMenu that opens at once and reports each choice to a callback.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Calrivel.CustomControls;
using Calrivel.Resources;

namespace Calrivel.Views
{
    /// <summary>
    /// Alerts laid over a page or the welcome window, and the location page's filter menu.
    /// </summary>
    static class PageExtensions
    {
        /// <summary>
        /// The grid at the root of a page, or of the page a window shows.
        /// </summary>
        private static Grid RootGrid(object page)
        {
            // A ContentControl such as a Window gives its Content. Anything else is cast to Page,
            // so an argument that is neither throws InvalidCastException.
            object content = page is ContentControl window ? window.Content : ((Page)page).Content;
            return (content is Page shown ? shown.Content : content) as Grid;
        }

        private static void Overlay(Grid grid, UIElement element)
        {
            // Math.Max(1, ...) covers a grid with no row or column definitions, which WPF treats
            // as one row and one column. Added last, the overlay draws above the earlier children
            // that share its ZIndex.
            Grid.SetRowSpan(element, Math.Max(1, grid.RowDefinitions.Count));
            Grid.SetColumnSpan(element, Math.Max(1, grid.ColumnDefinitions.Count));
            grid.Children.Add(element);
        }

        /// <summary>
        /// A message over the page until one of its buttons is pressed. With showLink the OK
        /// action is offered as a link.
        /// </summary>
        public static void ShowAlert(this object page, string message, bool showLink = false, Action submitted = null, Action cancelled = null, string okText = "OK", string cancelText = "Cancel", bool showCancel = true, bool showIcon = true)
        {
            Grid grid = RootGrid(page);
            // An alpha of 0xCC out of 0xFF (80 %) dims the page while leaving it faintly visible.
            // Because the border has a background, it also catches the clicks meant for the page
            // beneath.
            Border alert = new Border() { Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x20, 0x20, 0x20)) };
            StackPanel panel = new StackPanel() { Background = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(20) };
            alert.Child = panel;
            // This removes only this alert, so several alerts can stack and each closes on its
            // own. Every button runs it before its callback, so a callback that opens a new alert
            // finds this one already gone.
            Action close = () => grid.Children.Remove(alert);

            if (showIcon)
                panel.Children.Add(new Image() { Width = 32, Height = 32, Margin = new Thickness(10), Source = Imaging.CreateBitmapSourceFromHIcon(System.Drawing.SystemIcons.Information.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()) });
            panel.Children.Add(new TextBlock() { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10) });

            StackPanel buttons = new StackPanel() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(10) };
            if (showLink)
            {
                Hyperlink link = new Hyperlink(new Run(okText));
                link.Click += (sender, e) => { close(); submitted?.Invoke(); };
                buttons.Children.Add(new TextBlock(link) { Margin = new Thickness(5) });
            }
            else
            {
                Button ok = new Button() { Content = okText, MinWidth = 80, Margin = new Thickness(5) };
                ok.Click += (sender, e) => { close(); submitted?.Invoke(); };
                buttons.Children.Add(ok);
            }
            if (showCancel)
            {
                Button cancel = new Button() { Content = cancelText, MinWidth = 80, Margin = new Thickness(5) };
                cancel.Click += (sender, e) => { close(); cancelled?.Invoke(); };
                buttons.Children.Add(cancel);
            }
            panel.Children.Add(buttons);
            Overlay(grid, alert);
        }

        public static void ShowConnectFailedAlert(this object page, string message, Action<bool> goLocation, Action<bool> goProtocol)
        {
            Overlay(RootGrid(page), new ConnectionFailedAlert(message, goLocation, goProtocol));
        }

        /// <summary>
        /// A menu with a favourites-only switch and the tags to filter by; tag 0 means all, tag n
        /// is tags[n - 1].
        /// </summary>
        public static void ShowMenuPopup(this Page page, bool showFavorites, List<string> tags, int currentTag, Action<bool, int> onChange)
        {
            ContextMenu menu = new ContextMenu() { PlacementTarget = page };
            MenuItem favorites = new MenuItem() { Header = StaticStrings.SERVERS_FAVORITES, IsCheckable = true, IsChecked = showFavorites };
            favorites.Click += (sender, e) => onChange(favorites.IsChecked, currentTag);
            menu.Items.Add(favorites);
            menu.Items.Add(new Separator());
            // The loop runs up to tags.Count inclusive because index 0 is the added All entry.
            // With tags [A, B], the items are All (0), A (1) and B (2).
            for (int i = 0; i <= tags.Count; i++)
            {
                // A for loop's variable is shared by all its iterations, so capturing i directly
                // would give every handler tags.Count + 1.
                int tag = i;
                MenuItem item = new MenuItem() { Header = i == 0 ? "All" : tags[i - 1], IsCheckable = true, IsChecked = i == currentTag };
                item.Click += (sender, e) => onChange(showFavorites, tag);
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }
    }
}
