using System;
using System.Windows;
using Calrivel.ViewModels;

namespace Calrivel.Views
{
    /// <summary>
    /// The small window that the tray icon opens; it shares the connect page's view-model.
    /// </summary>
    public partial class MiniView : Window
    {
        public event Action OnSettingsClicked;
        public event Action OnLocationClicked;
        public event Action OnOpenMainAppClicked;

        public MiniView()
        {
            InitializeComponent();
            FlowDirection = SettingsHelper.Pagedirection;
        }

        /// <summary>
        /// Places the window above and to the left of the tray click, in screen pixels.
        /// </summary>
        public void setClick(int x, int y)
        {
            Left = Math.Max(0, x - Width);
            Top = Math.Max(0, y - Height);
        }

        private void ConnectButton_Click(object sender, EventArgs e)
        {
            ((ConnectPageViewModel)DataContext).ConnectPressed(true);
        }

        private void LocationButton_Click(object sender, RoutedEventArgs e)
        {
            OnLocationClicked?.Invoke();
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            OnSettingsClicked?.Invoke();
        }

        private void OpenMainAppButton_Click(object sender, RoutedEventArgs e)
        {
            OnOpenMainAppClicked?.Invoke();
        }
    }
}
