/*
 * Shows a connection-failure message as an overlay with a "do not show again" choice and two
 * action buttons. Each action button passes the current DoNotShow value to the callback given at
 * construction, then removes the control from its parent Grid. The close button only removes it.
 * The choice's label text comes from a resource string with "{b}" turned into a line break, and is
 * rebuilt when a change to AppStrings is announced.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

using Calrivel.Extensions;
using Calrivel.Resources;

namespace Calrivel.CustomControls
{
    /// <summary>
    /// Interaction logic for ConnectionFailedAlert.xaml
    /// </summary>
    public partial class ConnectionFailedAlert : UserControl, INotify
    {
        /// <summary>
        /// Holds the "do not show again" choice. It is false by default, and both action buttons
        /// read it as a bool.
        /// </summary>
        public static readonly DependencyProperty donotShow = DependencyProperty.Register(
            "DoNotShow", typeof(bool), typeof(ConnectionFailedAlert), new PropertyMetadata(false)
        );

        public static readonly DependencyProperty donotShowText = DependencyProperty.Register(
            "DoNotShowText", typeof(string), typeof(ConnectionFailedAlert), new PropertyMetadata(StaticStrings.CONNETION_FAILED_DO_NOT_SHOW_AGAIN.Replace("{b}", "\n"))
        );

        public event System.Action<bool> OnGoLocationClicked;
        public event System.Action<bool> OnGoProtocolClicked;
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged([CallerMemberName] string property = "")
        {
            if (property == nameof(AppStrings))
            {
                // The label is rebuilt only for AppStrings; any other property name just raises
                // the event.
                SetValue(donotShowText, StaticStrings.CONNETION_FAILED_DO_NOT_SHOW_AGAIN.Replace("{b}", "\n"));
            }

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }

        public Calrivel.Resources.StaticStrings AppStrings => Calrivel.Resources.StaticStrings.GetInstance(this);

        /// <summary>
        /// A null callback is skipped, so the matching event stays empty and its button only closes
        /// the control.
        /// </summary>
        public ConnectionFailedAlert(string message, System.Action<bool> GoLocationClicked = null, System.Action<bool> GoProtocolClicked = null)
        {
            InitializeComponent();
            messageLabel.Text = message;
            if (GoLocationClicked != null)
                OnGoLocationClicked += (bool ischecked) => GoLocationClicked.Invoke(ischecked);
            if (GoProtocolClicked != null)
                OnGoProtocolClicked += (bool ischecked) => GoProtocolClicked.Invoke(ischecked);
        }

        /// <summary>
        /// The control must be a direct child of a Grid. Any other parent fails the cast, and with
        /// no parent the Children access throws.
        /// </summary>
        private void RemoveFromParent()
        {
            ((Grid)Parent).Children.Remove(this);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            RemoveFromParent();
        }

        private void LocationButton_Click(object sender, RoutedEventArgs e)
        {
            OnGoLocationClicked?.Invoke((bool)GetValue(donotShow));
            RemoveFromParent();
        }

        private void ProtocolButton_Click(object sender, RoutedEventArgs e)
        {
            OnGoProtocolClicked?.Invoke((bool)GetValue(donotShow));
            RemoveFromParent();
        }
    }
}
