/*
 * Builds the server-picking page: three LocationsSection controls bound to RecommendedServers,
 * FavoriteServers and RecentServers of the SelectLocationViewModel in DataContext are placed in
 * SectionsPanel. Clicks and key presses become the OnSelectionChange (server ID),
 * OnFavoritesChange, OnBackClicked and OnOptionsClick events for the owner to handle. Server IDs
 * are read back from the Text of TextBlocks in the item templates and parsed with Int64.Parse.
 * Keyboard handling moves focus between the search field, the section headers and the
 * locationsListing tree. InitializeSections must run before the section fields are used.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Calrivel.Converters;
using Calrivel.Models;
using Calrivel.ViewModels;
using System.Windows.Data;
using Calrivel.Resources;
using Microsoft.AppCenter.Analytics;
using Calrivel.CustomControls;

namespace Calrivel.Views
{
    public partial class SelectLocationPage : Page
    {
        /// <summary>
        /// Set by InitializeSections and null before it; DeselectAll, MarkServersSelected and
        /// Page_KeyDown use them inside try blocks, so a call made too early ends in their catch.
        /// </summary>
        LocationsSection recomsection;
        LocationsSection recentsection;
        LocationsSection favoritesection;

        /// <summary>
        /// Cast on every access, so DataContext must hold a SelectLocationViewModel whenever a
        /// handler that uses it runs.
        /// </summary>
        private SelectLocationViewModel viewModel => (SelectLocationViewModel)this.DataContext;

        public SelectLocationPage()
        {
            InitializeComponent();
            this.FlowDirection = SettingsHelper.Pagedirection;
        }

        /// <summary>
        /// Clears selection in the recommended, recent and favourite sections and in the top level
        /// of the country tree. Items with no container yet are skipped. Any other failure aborts
        /// the remaining loops silently, so a section after the failing one may stay selected.
        /// </summary>
        public void DeselectAll()
        {
            try
            {
                // ContainerFromItem returns null for items whose container has not been generated,
                // such as those of a collapsed section; they have no selection to clear.
                for (int i = 0; i < recomsection.listBox.Items.Count; i++)
                {
                    if (recomsection.listBox.ItemContainerGenerator.ContainerFromItem(recomsection.listBox.Items[i]) is ListBoxItem item) item.IsSelected = false;
                }
                for (int i = 0; i < recentsection.listBox.Items.Count; i++)
                {
                    if (recentsection.listBox.ItemContainerGenerator.ContainerFromItem(recentsection.listBox.Items[i]) is ListBoxItem item) item.IsSelected = false;
                }
                for (int i = 0; i < favoritesection.listBox.Items.Count; i++)
                {
                    if (favoritesection.listBox.ItemContainerGenerator.ContainerFromItem(favoritesection.listBox.Items[i]) is ListBoxItem item) item.IsSelected = false;
                }
                for (int i = 0; i < locationsListing.Items.Count; i++)
                {
                    if (locationsListing.ItemContainerGenerator.ContainerFromItem(locationsListing.Items.GetItemAt(i)) is TreeViewItem item) item.IsSelected = false;
                }
            }
            catch 
            {
            }
        }

        /// <summary>
        /// Selects, in each of the three sections, every item whose Server.ID equals ID, so a
        /// server listed in both Favourites and Recent ends up selected in both; other selections
        /// are not cleared and the tree is not touched. Items without a generated container are
        /// skipped, and an item that is not a Server makes the cast throw, which ends the remaining
        /// loops in the silent catch.
        /// </summary>
        public void MarkServersSelected(long ID)
        {
            try
            {
                for (int i = 0; i < recomsection.listBox.Items.Count; i++)
                {
                    if (((Server)recomsection.listBox.Items.GetItemAt(i)).ID == ID)
                    {
                        if (recomsection.listBox.ItemContainerGenerator.ContainerFromItem(recomsection.listBox.Items[i]) is ListBoxItem item) item.IsSelected = true;
                    }
                }
                for (int i = 0; i < recentsection.listBox.Items.Count; i++)
                {
                    if (((Server)recentsection.listBox.Items.GetItemAt(i)).ID == ID)
                    {
                        if (recentsection.listBox.ItemContainerGenerator.ContainerFromItem(recentsection.listBox.Items[i]) is ListBoxItem item) item.IsSelected = true;
                    }
                }
                for (int i = 0; i < favoritesection.listBox.Items.Count; i++)
                {
                    if (((Server)favoritesection.listBox.Items.GetItemAt(i)).ID == ID)
                    {
                        if (favoritesection.listBox.ItemContainerGenerator.ContainerFromItem(favoritesection.listBox.Items[i]) is ListBoxItem item) item.IsSelected = true;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Inserts a new section at the index of the first child that follows a LocationsSection
        /// and is not one itself. With children [A, S1, S2, S3, B], where S1–S3 are sections, S1
        /// sets sectionFound at index 1 and B at index 4 receives the insert, so the new section
        /// lands after S3. Returns false when there is no LocationsSection or none is followed by
        /// another element.
        /// </summary>
        public bool AddSection(string sectionname)
        {
            var iterator = SectionsPanel.Children.GetEnumerator();
            bool sectionFound = false;
            int index = 0;

            while (iterator.MoveNext())
            {
                // Matching on the full type name string means subclasses of LocationsSection are
                // not counted as sections.
                if (iterator.Current.GetType().ToString().Equals("Calrivel.CustomControls.LocationsSection"))
                {
                    sectionFound = true;
                }
                else
                {
                    if (sectionFound)
                    {
                        LocationsSection sectionPanel = new LocationsSection();
                        sectionPanel.Title = sectionname;
                        // The section lists AllServers passed through ServersFilteringConverter
                        // with the title as parameter; the binding has no Source, so it resolves
                        // against the DataContext the section inherits once inserted.
                        Binding myBinding = new Binding("AllServers");
                        myBinding.Mode = BindingMode.OneWay;
                        myBinding.Converter = new ServersFilteringConverter();
                        myBinding.ConverterParameter = sectionname;
                        sectionPanel.SetBinding(LocationsSection.serversList, myBinding);
                        // The same snapshot of the page's current subscribers is taken as in
                        // InitializeSections.
                        sectionPanel.OnFavoriteChanged += OnFavoritesChange;
                        sectionPanel.OnServerSelect += OnSelectionChange;
                        SectionsPanel.Children.Insert(index, sectionPanel);
                        return true;
                    }

                }

                index++;
            }

            return false;

        }

        /// <summary>
        /// Rebuilds SectionsPanel with the recommended, favourites and recent sections inserted
        /// directly after its first child. Children are copied into newlist and the panel is then
        /// cleared and refilled, because a UIElementCollection cannot be changed while it is
        /// enumerated. An empty panel creates no sections and leaves the fields null; each call
        /// creates new sections and reassigns the fields.
        /// </summary>
        public void InitializeSections()
        {
            List<UIElement> newlist = new List<UIElement>();

            bool newelements = true;
            var iterator = SectionsPanel.Children.GetEnumerator();
            while (iterator.MoveNext())
            {
                UIElement element = (UIElement)iterator.Current;
                newlist.Add(element);
                if (newelements)
                {
                    newelements = false;

                    recomsection = new LocationsSection();
                    recomsection.Title = StaticStrings.SERVERS_RECOMMENDED;
                    Binding bindingrecom = new Binding("RecommendedServers");
                    bindingrecom.Mode = BindingMode.OneWay;
                    recomsection.SetBinding(LocationsSection.serversList, bindingrecom);
                    // Adding the event field subscribes its current invocation list, not the page
                    // event itself, so owners must subscribe to OnFavoritesChange and
                    // OnSelectionChange before this runs; with no subscriber yet, the section
                    // forwards nothing.
                    recomsection.OnFavoriteChanged += OnFavoritesChange;
                    recomsection.OnServerSelect += OnSelectionChange;
                    newlist.Add(recomsection);

                    favoritesection = new LocationsSection();
                    favoritesection.Title = StaticStrings.SERVERS_FAVORITES;
                    Binding bindingfavorite = new Binding("FavoriteServers");
                    bindingfavorite.Mode = BindingMode.OneWay;
                    favoritesection.SetBinding(LocationsSection.serversList, bindingfavorite);
                    favoritesection.OnFavoriteChanged += OnFavoritesChange;
                    favoritesection.OnServerSelect += OnSelectionChange;
                    newlist.Add(favoritesection);

                    recentsection = new LocationsSection();
                    recentsection.Title = StaticStrings.SERVERS_RECENT;
                    Binding bindingrecent = new Binding("RecentServers");
                    bindingrecent.Mode = BindingMode.OneWay;
                    recentsection.SetBinding(LocationsSection.serversList, bindingrecent);
                    recentsection.OnFavoriteChanged += OnFavoritesChange;
                    recentsection.OnServerSelect += OnSelectionChange;
                    newlist.Add(recentsection);

                    StaticStrings.SetSections(favoritesection, recentsection, recomsection);
                    StaticStrings.AddCaller(viewModel);
                }
            }
            this.SectionsPanel.Children.Clear();
            foreach (UIElement element in newlist)
            {
                SectionsPanel.Children.Add(element);
            }
            // Focuses the page itself, the state in which Page_KeyDown sends every key except
            // Return to SearchField.
            this.Focus();
        }

        /// <summary>
        /// These events are raised without null checks, so each needs a subscriber before the
        /// control that raises it is used.
        /// </summary>
        public event Action OnBackClicked;
        /// <summary>
        /// Carries the ID of the chosen server.
        /// </summary>
        public event Action<long> OnSelectionChange;
        public event Action OnFavoritesChange;
        public event Action<SelectLocationPage> OnOptionsClick;

        private void NavigationBar_BackButtonClicked(object sender, EventArgs e)
        {
            OnBackClicked();
        }

        private void OptionsButton_Click(object sender, EventArgs e)
        {
            OnOptionsClick(this);
        }

        /// <summary>
        /// A TextBox text binding updates its source on LostFocus by default; pushing on every
        /// change keeps the bound search value current while typing.
        /// </summary>
        private void SearchField_TextChanged(object sender, TextChangedEventArgs e)
        {
            ((TextBox)sender).GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }

        private void ServerSelectionChanged(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Reads the server ID from the first TextBlock of the CheckBox's parent Grid, looks it up
        /// in viewModel.allServers and, with analytics on, tracks the new favourite state. A parse,
        /// cast or lookup failure, or IsChecked being null, only skips the tracking:
        /// OnFavoritesChange is still raised and the event is marked handled so it stops bubbling.
        /// </summary>
        private void FavoritesChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                long ID = Int64.Parse(((TextBlock)((Grid)((CheckBox)sender).Parent).Children[0]).Text);
                foreach (Server server in viewModel.allServers)
                {
                    if (server.ID == ID)
                    {
                        if (SettingsHelper.AnalyticsActivated)
                        {
                            Analytics.TrackEvent("server_favorite_toggle", new Dictionary<string, string> {
                                { "server", server.DnsName },
                                { "favorite", ((CheckBox)sender).IsChecked.Value ? "On" : "Off" }
                            });
                        }
                        break;
                    }
                }
            }
            catch
            {
            }

            OnFavoritesChange();
            e.Handled = true;
        }

        /// <summary>
        /// Shared by GotFocus and LostFocus; any routed event other than GotFocus clears
        /// SearchFilterFocus.
        /// </summary>
        private void TextBoxFocus(object sender, RoutedEventArgs e)
        {
            if (e.RoutedEvent.Name == "GotFocus")
            {
                viewModel.SearchFilterFocus = true;
            }
            else
            {
                viewModel.SearchFilterFocus = false;
            }
        }

        private void PlaceholderFocus(object sender, RoutedEventArgs e)
        {
            SearchField.Focus();
        }

        /// <summary>
        /// Toggles every top-level Country whose code matches countrycode, ignoring case: a
        /// collapsed one has its whole subtree expanded, while an expanded one only collapses
        /// itself. Countries without a generated container are left alone.
        /// </summary>
        private void ToggleCountry(string countrycode)
        {
            foreach (var item in locationsListing.Items)
            {
                if (item.GetType().Name == "Country" && ((Country)item).CountryCode.ToLower() == countrycode.ToLower())
                {
                    DependencyObject foundcontainer = locationsListing.ItemContainerGenerator.ContainerFromItem(item);
                    if (foundcontainer != null)
                    {
                        if (!((TreeViewItem)foundcontainer).IsExpanded)
                        {
                            ((TreeViewItem)foundcontainer).ExpandSubtree();
                        }
                        else
                        {
                            ((TreeViewItem)foundcontainer).IsExpanded = false;
                        }
                    }
                }
            }
        }

        private void Country_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The code is taken from the flag image's Source URI as the two characters before its
            // last four, so a source ending in "de.png" gives "de". This relies on the layout
            // StackPanel > StackPanel > Border > Image, and exceptions here are not caught.
            ToggleCountry(((Image)((Border)((StackPanel)((StackPanel)sender).Children[0]).Children[0]).Child).Source.ToString().Substring(((Image)((Border)((StackPanel)((StackPanel)sender).Children[0]).Children[0]).Child).Source.ToString().Length - 6, 2));

        }

        private void Server_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // Any parse or cast failure is swallowed, so a click on an unexpected layout does
                // nothing.
                OnSelectionChange(Int64.Parse(((TextBlock)((Grid)((StackPanel)sender).Children[0]).Children[0]).Text));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Letters, digits, Space and Backspace always go to the search field; other keys act
        /// according to whether the search field, the page, the all-servers header or a tree item
        /// has focus. Exceptions are logged and not rethrown.
        /// </summary>
        private void Page_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                IInputElement currentFocusElement = Keyboard.FocusedElement;
                // In the Key enum, D0–D9 are directly followed by A–Z, so this range covers digits
                // and letters but not numpad keys.
                if ((e.Key >= Key.D0 && e.Key <= Key.Z) || (e.Key == Key.Space || e.Key == Key.Back))
                {
                    //Searchfield
                    SearchField.Focus();
                }
                else if (currentFocusElement != null)
                {
                    // Searchfield
                    if (currentFocusElement.GetType().Name == "TextBox")
                    {
                        // Down or Tab in the search field moves to the first visible header in the
                        // order recommended, favourites, recent; if none is visible, the key stays
                        // unhandled.
                        if (((TextBox)currentFocusElement).Name == "SearchField" && (e.Key == Key.Down || e.Key == Key.Tab))
                        {
                            if (LocationsSection.GetVisibility(recomsection))
                            {
                                recomsection.sectionHeader.Focus();
                                e.Handled = true;
                            }
                            else if (LocationsSection.GetVisibility(favoritesection))
                            {
                                favoritesection.sectionHeader.Focus();
                                e.Handled = true;
                            }
                            else if (LocationsSection.GetVisibility(recentsection))
                            {
                                recentsection.sectionHeader.Focus();
                                e.Handled = true;
                            }
                        }
                    }
                    // The page itself has focus
                    else if (currentFocusElement.GetType().Name == "SelectLocationPage")
                    {
                        if (e.Key != Key.Return)
                        {
                            SearchField.Focus();
                        }
                    }
                    // Header of the all servers section has focus
                    else if (currentFocusElement.GetType().Name == "TextBlock")
                    {
                        // Only the header inside the Grid named sectionAll is handled here: Return
                        // toggles AllServersExpanded, Left collapses, Right expands, Up goes to
                        // the section above and Down enters the tree.
                        if (((TextBlock)currentFocusElement).Name == "sectionHeader" && ((Grid)((TextBlock)currentFocusElement).Parent).Name == "sectionAll")
                        {
                            if (e.Key == Key.Return)
                            {
                                viewModel.AllServersExpanded = !viewModel.AllServersExpanded;

                                e.Handled = true;
                            }
                            else if (e.Key == Key.Left)
                            {
                                viewModel.AllServersExpanded = false;
                                e.Handled = true;
                            }
                            else if (e.Key == Key.Right)
                            {
                                viewModel.AllServersExpanded = true;
                                e.Handled = true;
                            }
                            else if (e.Key == Key.Up)
                            {

                                // The children are copied to an array and scanned from the end, so
                                // the last visible LocationsSection in panel order is chosen; its
                                // last item is selected and focused when it is expanded, otherwise
                                // its header is focused.
                                UIElement[] newlist = new UIElement[SectionsPanel.Children.Count];
                                this.SectionsPanel.Children.CopyTo(newlist, 0);

                                bool isVisible = false;

                                for (int i = newlist.Length - 1; i >= 0; i--)
                                {
                                    if (newlist[i].GetType().ToString().Equals("Calrivel.CustomControls.LocationsSection"))
                                    {
                                        LocationsSection control = (LocationsSection)newlist[i];
                                        if (LocationsSection.GetVisibility(control))
                                        {
                                            if (control.IsExpanded)
                                            {
                                                Keyboard.ClearFocus();
                                                ListBoxItem item = (ListBoxItem)control.listBox.ItemContainerGenerator.ContainerFromItem(control.listBox.Items[control.listBox.Items.Count - 1]);
                                                item.IsSelected = true;
                                                item.Focus();
                                                e.Handled = true;
                                            }
                                            else
                                            {
                                                Keyboard.ClearFocus();
                                                control.sectionHeader.Focus();
                                                e.Handled = true;
                                            }
                                            isVisible = true;
                                            break;
                                        }
                                    }
                                }
                                // With no visible section, Up goes back to the search field.
                                if (!isVisible)
                                {
                                    Keyboard.ClearFocus();
                                    SearchField.Focus();
                                    e.Handled = true;
                                }
                            }
                            else if (e.Key == Key.Down && viewModel.AllServersExpanded)
                            {
                                Keyboard.ClearFocus();
                                // Down selects and focuses the first top-level tree item and is
                                // only taken while the list is expanded; an empty list makes
                                // Items[0] throw, which the catch logs.
                                TreeViewItem item = (TreeViewItem)locationsListing.ItemContainerGenerator.ContainerFromItem(locationsListing.Items[0]);
                                item.IsSelected = true;
                                item.Focus();
                                e.Handled = true;
                            }

                        }
                    }
                    // On focus on serverslisting
                    else if (currentFocusElement.GetType().Name == "TreeViewItem")
                    {
                        // Return acts on the tree's selection: a Server raises OnSelectionChange
                        // with its ID, and a Country is expanded or collapsed.
                        if (e.Key == Key.Return)
                        {
                            if (locationsListing.SelectedItem.GetType().Name == "Server")
                            {
                                OnSelectionChange(((Server)locationsListing.SelectedItem).ID);
                            }
                            else if (locationsListing.SelectedItem.GetType().Name == "Country")
                            {
                                ToggleCountry(((Country)locationsListing.SelectedItem).CountryCode);
                            }
                        }
                        else if (e.Key == Key.Up && currentFocusElement.GetType().Name == "TreeViewItem" && locationsListing.Items[0] == locationsListing.SelectedItem)
                        {
                            ((TreeViewItem)locationsListing.ItemContainerGenerator.ContainerFromItem(locationsListing.SelectedItem)).IsSelected = false;
                            // Up on the first top-level item deselects it and hands focus back to
                            // the page's own sectionHeader, the reverse of the Down step above.
                            Keyboard.ClearFocus();
                            sectionHeader.Focus();
                            e.Handled = true;
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                AppCoordinator.DebugOutput("Exception KeyDown SelectLocation: " + ex.Message);
            }
        }

        /// <summary>
        /// Return or Down is replaced by a synthetic Tab and then Down raised on locationsListing;
        /// KeyDown bubbles, so unless the tree handles them they reach Page_KeyDown, which acts on
        /// whichever element is focused at that moment.
        /// </summary>
        private void SearchField_KeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Return || e.Key == Key.Down))
            {
                try
                {
                    // Marking the original key handled keeps it from also bubbling to
                    // Page_KeyDown.
                    e.Handled = true;
                    locationsListing.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(locationsListing), 0, Key.Tab) { RoutedEvent = Keyboard.KeyDownEvent });
                    locationsListing.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(locationsListing), 0, Key.Down) { RoutedEvent = Keyboard.KeyDownEvent });
                }
                catch { }
            }
        }

        private void SectionServer_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Walks TextBlock > StackPanel > Grid to the Grid's first TextBlock, which holds the
            // ID; unlike Server_MouseDown, this is not wrapped in a catch.
            OnSelectionChange(Int64.Parse(((TextBlock)((Grid)((StackPanel)((TextBlock)sender).Parent).Parent).Children[0]).Text));
        }

        private void Page_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // One wheel notch up gives a Delta of 120, so an offset of 300 becomes 180; scrolling
            // down adds to the offset.
            serversScroller.ScrollToVerticalOffset(serversScroller.VerticalOffset - e.Delta);
        }

        private void Control_OnFavoriteChanged(object sender, System.EventArgs e)
        {
            OnFavoritesChange();
        }

        private void Control_OnServerSelect(object sender, System.EventArgs e)
        {
            // The section passes the server ID as sender; unboxing needs a boxed long, and any
            // other type throws InvalidCastException.
            OnSelectionChange((long)sender);
        }

        private void Section_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // As a tunneling preview handler, it runs for a press anywhere inside the section
            // before its children see it.
            viewModel.AllServersExpanded = !viewModel.AllServersExpanded;
        }
    }
}
