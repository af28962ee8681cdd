using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Calrivel.Commands
{
    /// <summary>
    /// Shows or hides the connect page's debug box, and turns debug mode on or off with it.
    /// </summary>
    public class ToggleDebug : ICommand
    {
        private readonly TextBox debugBox;

        public ToggleDebug(TextBox debugBox)
        {
            this.debugBox = debugBox;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            SettingsHelper.DebugMode = debugBox.Visibility != Visibility.Visible;
            debugBox.Visibility = SettingsHelper.DebugMode ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
