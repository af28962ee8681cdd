using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Calrivel.ViewModels;
using Microsoft.Win32;

namespace Calrivel.CustomControls
{
    /// <summary>
    /// The quick-launch bar of the connect page: five slots, App1 to App5 of its view-model. A
    /// slot starts its program; an empty slot asks for one.
    /// </summary>
    public partial class ApplicationsShortcuts : UserControl
    {
        public ApplicationsShortcuts()
        {
            InitializeComponent();
        }

        private void App_Click(object sender, RoutedEventArgs e)
        {
            PropertyInfo slot = typeof(ConnectPageViewModel).GetProperty((string)((Button)sender).Tag);
            string path = (string)slot.GetValue(DataContext);
            if (string.IsNullOrEmpty(path))
            {
                OpenFileDialog dialog = new OpenFileDialog() { Filter = "Programs (*.exe)|*.exe" };
                if (dialog.ShowDialog() == true)
                    slot.SetValue(DataContext, dialog.FileName);
            }
            else
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
        }
    }
}
