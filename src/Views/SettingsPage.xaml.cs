/*
 * Backs the settings menu page: each navigation control's click handler raises a matching
 * parameterless event and leaves navigation to the subscriber, and the page takes its flow
 * direction from SettingsHelper.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Calrivel.Models;
using Calrivel.ViewModels;
using Calrivel.Resources;
using Microsoft.AppCenter.Analytics;

namespace Calrivel.Views
{
    public partial class SettingsPage : Page
    {
        private SettingsViewModel viewModel => (SettingsViewModel)this.DataContext;
        public SettingsPage()
        {
            InitializeComponent();
            this.FlowDirection = SettingsHelper.Pagedirection;
        }

        /// <summary>
        /// These events are raised without null checks, so each needs a subscriber before its
        /// button is clicked.
        /// </summary>
        public event Action OnBackClicked;

        public event Action OnConnectionClicked;

        public event Action OnSupportClicked;

        public event Action OnToolsClicked;

        public event Action OnGeneralSettingsClicked;

        public event Action OnAboutClicked;

        private void NavigationBar_BackButtonClicked(object sender, EventArgs e)
        {
            OnBackClicked();
        }

        private void NavigationButton_ConnectionButtonClicked(object sender, EventArgs e)
        {
            OnConnectionClicked();
        }

        private void NavigationButton_SupportButtonClicked(object sender, EventArgs e)
        {
            OnSupportClicked();
        }

        private void NavigationButton_ToolsButtonClicked(object sender, EventArgs e)
        {
            OnToolsClicked();
        }

        private void NavigationButton_GeneralSettingsButtonClicked(object sender, EventArgs e)
        {
            OnGeneralSettingsClicked();
        }

        /// <summary>
        /// The navigation bar's Next button raises the About event.
        /// </summary>
        private void NavigationBar_NextButtonClicked(object sender, EventArgs e)
        {
            OnAboutClicked();
        }

        private void NavigationButton_Reload(object sender, EventArgs e)
        {
        }
    }
}
