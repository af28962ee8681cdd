/*
 * A WPF page that binds to itself and exposes localized strings and an arrow image path that
 * follows the reading direction. It passes its navigation bar's back and IP-check clicks to
 * subscribers through plain events. The page direction is set in the constructor and set again
 * when AppStrings is reported as changed.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Calrivel.Extensions;
using Calrivel.Resources;

namespace Calrivel.Views
{
    public partial class ToolsPage : Page, INotify
    {
        /// <summary>
        /// The click handlers invoke these events without a null check, so a subscriber must be
        /// attached before the matching button is clicked.
        /// </summary>
        public event Action OnBackClicked;
        public event Action OnIPCheckClicked;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// When called without an argument, CallerMemberName supplies the calling member's name;
        /// nothing is raised if no handler is attached.
        /// </summary>
        public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string property = "")
        {
            if (PropertyChanged != null)
            {
                // A language change also refreshes ArrowSource and the page's direction, because
                // both depend on the reading direction, which may have changed with it.
                if (property == "AppStrings")
                {
                    FlowDirection = SettingsHelper.Pagedirection;
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(ArrowSource)));
                }
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
        public string ArrowSource
        {
            get
            {
                // A left-to-right page gets the right-pointing arrow, and any other direction gets
                // the left one.
                if (SettingsHelper.Pagedirection == FlowDirection.LeftToRight) return "../Images/Application/RightArrow2.png";
                return "../Images/Application/LeftArrow2.png";
            }
        }
        public StaticStrings AppStrings => StaticStrings.GetInstance(this);

        public ToolsPage()
        {
            InitializeComponent();
            // Making the page its own DataContext lets the XAML bind directly to ArrowSource and
            // AppStrings.
            DataContext = this;
            // Read here, and again by OnPropertyChanged when the language changes.
            FlowDirection = SettingsHelper.Pagedirection;
        }

        private void NavigationBar_BackButtonClicked(object sender, EventArgs e)
        {
            OnBackClicked();
        }

        private void NavigationButton_IPCheckClicked(object sender, EventArgs e)
        {
            OnIPCheckClicked();
        }
    }
}
