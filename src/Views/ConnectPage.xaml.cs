/*
 * Code-behind for the main connect screen. The settings, account and location buttons raise events
 * for a host to navigate, and the connection button calls ConnectPressed(true) on the view model.
 * On load it builds a Lottie animation view from Resources\animations\connected.json under the app
 * base directory and places it in lottieContainer. On unload it stops, removes and disposes that
 * view and clears the field, so the next load creates a fresh one. Failures in either step are
 * only logged through AppCoordinator.DebugOutput.
 */
using LottieSharp;
using System;
using System.Windows;
using System.Windows.Controls;
using Calrivel.CustomControls;
using Calrivel.Networking;
using Calrivel.ViewModels;
using Microsoft.AppCenter.Analytics;

namespace Calrivel.Views
{
    /// <summary>
    /// Interaction logic for ConnectPage.xaml
    /// </summary>
    public partial class ConnectPage : Page
    {
        /// <summary>
        /// Casts on each read, so DataContext must be a ConnectPageViewModel before the connection
        /// button is pressed.
        /// </summary>
        private ConnectPageViewModel viewModel { get { return (ConnectPageViewModel)DataContext; } }

        public event Action OnSettingsClicked;
        public event Action OnAccountClicked;
        public event Action OnLocationClicked;

        public ConnectPage()
        {
            InitializeComponent();
            FlowDirection = SettingsHelper.Pagedirection;
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            OnSettingsClicked();
        }

        private void AccountButton_Click(object sender, RoutedEventArgs e)
        {
            OnAccountClicked();
        }

        private void ConnectionButton_Click(object sender, EventArgs e)
        {
            viewModel.ConnectPressed(true);
        }

        private void LocationButton_Click(object sender, EventArgs e)
        {
            OnLocationClicked();
        }

        /// <summary>
        /// Holds the animation view between Loaded and Unloaded, and null means no view is
        /// currently attached.
        /// </summary>
        LottieSharp.LottieAnimationView lottieAnim = null;
        void PageLoaded(object sender, RoutedEventArgs e)
        {
            // The null check keeps a repeated Loaded event from adding a second animation view to
            // the container.
            if(lottieAnim == null)
            { 
                try
                {
                    lottieAnim = new LottieSharp.LottieAnimationView();

                    lottieContainer.Children.Add(lottieAnim);

                    lottieAnim.AutoPlay = true;
                    lottieAnim.FileName = AppDomain.CurrentDomain.BaseDirectory + "Resources\\animations\\connected.json";
                    lottieAnim.VerticalAlignment = VerticalAlignment.Center;
                    lottieAnim.HorizontalAlignment = HorizontalAlignment.Center;
                    // Turns on the standard hardware-accelerated rendering while leaving the
                    // experimental mode off.
                    lottieAnim.UseHardwareAcceleration(true);
                    lottieAnim.UseExperimentalHardwareAcceleration(false);

                }
                catch(Exception ex)
                {
                    AppCoordinator.DebugOutput("PageLoaded: " + ex.Message);
                }
            }
        }

        void PageUnloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                lottieAnim.PauseAnimation();
                lottieAnim.CancelAnimation();
                lottieAnim.RemoveAllAnimatorListeners();
                // The view is taken out of the visual tree before Dispose, and the field is then
                // set to null so PageLoaded will rebuild it.
                lottieContainer.Children.Remove(lottieAnim);
                lottieAnim.Dispose();
                lottieAnim = null;
            }
            catch (Exception ex)
            {
                AppCoordinator.DebugOutput("PageUnloaded: " + ex.Message);
            }
        }
    }
}
