/*
 * Presents a clickable navigation entry whose title, subtitle, description, icon and arrow come
 * from dependency properties, and relays the inner button's click as OnClick. Layout helpers such
 * as TitleDelta, TextMargin and the visibility properties are plain read-only properties, computed
 * from the current dependency values on every read rather than stored. ShowIcon drives both
 * IconVisibility and TitleDelta, and ArrowVisible drives TextMargin, so one switch moves both an
 * element and the text beside it.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Calrivel.CustomControls
{
    /// <summary>
    /// Interaction logic for NavigationButton.xaml
    /// </summary>
    public partial class NavigationButton : UserControl
    {
        /// <summary>
        /// Defaults to Visible, so the arrow shows and TextMargin keeps no right offset unless this
        /// value is changed.
        /// </summary>
        public static readonly DependencyProperty arrowVisible = DependencyProperty.Register("ArrowVisible", typeof(Visibility), typeof(NavigationButton), new PropertyMetadata(Visibility.Visible));
        /// <summary>
        /// No default is given, so IconSource reads null until it is set.
        /// </summary>
        public static readonly DependencyProperty iconSource = DependencyProperty.Register("IconSource", typeof(string), typeof(NavigationButton));
        /// <summary>
        /// Defaults to a relative image path. TargetSource calls ToString on the stored value
        /// directly, so this property needs a non-null value.
        /// </summary>
        public static readonly DependencyProperty targetSource = DependencyProperty.Register("TargetSource", typeof(string), typeof(NavigationButton), new PropertyMetadata("../Images/Application/RightArrow2.png"));
        /// <summary>
        /// Registered without metadata, so it defaults to false. Until ShowIcon is set to true, the
        /// icon is collapsed and the title is shifted left.
        /// </summary>
        public static readonly DependencyProperty showIcon = DependencyProperty.Register("ShowIcon", typeof(bool), typeof(NavigationButton));

        /// <summary>
        /// Title, Subtitle and Description have no defaults and read null until they are set.
        /// </summary>
        public static readonly DependencyProperty title = DependencyProperty.Register("Title", typeof(string), typeof(NavigationButton));
        public static readonly DependencyProperty subtitle = DependencyProperty.Register("Subtitle", typeof(string), typeof(NavigationButton));
        public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register("Description", typeof(string), typeof(NavigationButton));

        public event EventHandler OnClick;
        public string Title
        {
            get
            {
                return (string)GetValue(title);
            }
            set
            {
                SetValue(title, value);
            }
        }

        public Thickness TitleDelta
        {
            get
            {
                // Without an icon the title gets a left margin of -27, which pulls it 27 units
                // left. With an icon it keeps zero margins.
                if ((bool)GetValue(showIcon))
                    return new Thickness(0, 0, 0, 0);
                else
                    return new Thickness(-27, 0, 0, 0);
             
            }
        }

        public string TargetSource
        {
            get
            {
                return GetValue(targetSource).ToString();
            }
            set
            {
                SetValue(targetSource, value);
            }
        }


        public string IconSource
        {
            get
            {
                // IconSource has no default, so it reads null until a value is set.
                return GetValue(iconSource)?.ToString();
            }
            set
            {
                SetValue(iconSource, value);
            }
        }

        public bool ShowIcon
        {
            get
            {
                return (bool)GetValue(showIcon);
            }
            set
            {
                SetValue(showIcon, value);
            }
        }

        public Visibility ArrowVisible
        {
            get
            {
                return (Visibility)GetValue(arrowVisible);
            }
            set
            {
                SetValue(arrowVisible, value);
            }
        }

        public Visibility IconVisibility
        {
            get
            {
                // Uses Collapsed rather than Hidden, so a missing icon also takes no layout space.
                if (!(bool)GetValue(showIcon)) return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        public Thickness TextMargin
        {
            get
            {
                // When the arrow is visible the title gets only a top margin of 3.
                if (ArrowVisible == Visibility.Visible)
                    return new Thickness(0, 3, 0, 0);

                // When the arrow is hidden or collapsed, a right margin of -25 lets the text reach
                // 25 units further right.
                return new Thickness(0, 3, -25, 0);
            }
        }

        public string Description
        {
            get
            {
                return (string)GetValue(DescriptionProperty);
            }
            set
            {
                SetValue(DescriptionProperty, value);
            }
        }

        public string Subtitle
        {
            get
            {
                return (string)GetValue(subtitle);
            }
            set
            {
                SetValue(subtitle, value);
            }
        }

        public Visibility SubtitleVisibility
        {
            get
            {
                // Always Visible, whatever Subtitle holds, unlike DescriptionVisibility.
                return Visibility.Visible;
            }
        }

        public Visibility DescriptionVisibility
        {
            get
            {
                // Null and empty both count as no description. An unset Description (null) or ""
                // gives Collapsed, while "x" gives Visible.
                if (Description == null || Description.Length <= 0)
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }

        public NavigationButton()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Raises OnClick with this control as sender. Without subscribers the click is ignored.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (OnClick != null)
            {
                OnClick(this, EventArgs.Empty);
            }
        }
    }
}
