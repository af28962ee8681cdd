using System;
using System.Windows;
using System.Windows.Controls;

namespace Calrivel.CustomControls
{
    /// <summary>
    /// A page's back button, and a next button shown only when a page handles it.
    /// </summary>
    public partial class NavigationBar : UserControl
    {
        public static readonly DependencyProperty arrowSource = DependencyProperty.Register("ArrowSource", typeof(string), typeof(NavigationBar));

        public event EventHandler BackButtonClicked;
        public event EventHandler NextButtonClicked;

        public NavigationBar()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The back arrow's image, which points the other way in right-to-left languages.
        /// </summary>
        public string ArrowSource
        {
            get => (string)GetValue(arrowSource);
            set => SetValue(arrowSource, value);
        }

        private void NavigationBar_Loaded(object sender, RoutedEventArgs e)
        {
            nextButton.Visibility = NextButtonClicked == null ? Visibility.Collapsed : Visibility.Visible;
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            BackButtonClicked?.Invoke(this, EventArgs.Empty);
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            NextButtonClicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
