using System;
using System.Windows;

namespace Calrivel.Views.Dialogs
{
    /// <summary>
    /// A message with an OK button, an optional cancel button, an optional check box (such as "do
    /// not ask again") and optional release notes. Each callback gets the check box's state;
    /// onClose runs whenever the dialog closes, after OK and cancel too.
    /// </summary>
    public partial class CustomDialog : Window
    {
        private readonly Action<bool> onOk;
        private readonly Action<bool> onCancel;

        public CustomDialog(string message, string title, string okText, string cancelText, bool showCheckBox, bool checkBoxChecked, string checkBoxText, Action<bool> onOk, Action<bool> onCancel, Action<bool> onClose, bool showCancel = false, string releaseNotes = "")
        {
            InitializeComponent();
            FlowDirection = SettingsHelper.Pagedirection;
            Title = title;
            messageText.Text = message;
            okButton.Content = okText;
            cancelButton.Content = cancelText;
            cancelButton.Visibility = showCancel ? Visibility.Visible : Visibility.Collapsed;
            askCheckBox.Content = checkBoxText;
            askCheckBox.IsChecked = checkBoxChecked;
            askCheckBox.Visibility = showCheckBox ? Visibility.Visible : Visibility.Collapsed;
            releaseNotesText.Text = releaseNotes;
            releaseNotesText.Visibility = string.IsNullOrEmpty(releaseNotes) ? Visibility.Collapsed : Visibility.Visible;
            this.onOk = onOk;
            this.onCancel = onCancel;
            Closed += (sender, e) => onClose?.Invoke(Checked);
        }

        private bool Checked => askCheckBox.IsChecked == true;

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            onOk?.Invoke(Checked);
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            onCancel?.Invoke(Checked);
            Close();
        }
    }
}
