/*
 * Presents a connect control that relays clicks of its inner button as its own OnClick event and
 * swaps the bitmaps of its ConnectedImage and NotConnectedImage elements on hover. Entering the
 * button loads the pressed variants of both images and leaving it loads the normal ones, so each
 * hover change decodes two fresh bitmaps from application resources. State and ConnectionTimer are
 * dependency properties for the markup to bind to, and the code-behind only stores them.
 */
using Calrivel.VPN;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Calrivel.CustomControls
{
    /// <summary>
    /// Interaction logic for ConnectButton.xaml
    /// </summary>
    public partial class ConnectButton : UserControl
    {
        /// <summary>
        /// The default is an empty string rather than null, so ConnectionTimer reads "" until a
        /// value is set. The ConnectionTimer wrapper casts the stored object back to string.
        /// </summary>
        public static readonly DependencyProperty connectionTimer = DependencyProperty.Register("ConnectionTimer", typeof(string), typeof(ConnectButton), new PropertyMetadata(""));
        /// <summary>
        /// Starts as ConnectionStates.Disconnected. The cast in State holds because the
        /// registration fixes the property type.
        /// </summary>
        public static readonly DependencyProperty state = DependencyProperty.Register("State", typeof(ConnectionStates), typeof(ConnectButton), new PropertyMetadata(ConnectionStates.Disconnected));

        public ConnectionStates State
        {
            get
            {
                return (ConnectionStates)GetValue(state);
            }
            set
            {
                SetValue(state, value);
            }
        }

        public event EventHandler OnClick;

        /// <summary>
        /// Re-raises the inner button's click with this control as sender and EventArgs.Empty, so
        /// subscribers see the ConnectButton rather than the inner button. With no subscribers the
        /// click does nothing.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (OnClick != null)
            {
                OnClick(this, EventArgs.Empty);
            }
        }

        private void ButtonInitialized(object sender, EventArgs e)
        {

        }

        private void ButtonLoaded(object sender, RoutedEventArgs e)
        {

        }

        private void ButtonUnloaded(object sender, RoutedEventArgs e)
        {

        }

        public string ConnectionTimer
        {
            get
            {
                return (string)GetValue(connectionTimer);
            }
            set
            {
                SetValue(connectionTimer, value);
            }
        }


        public ConnectButton()
        {
            InitializeComponent();
        }

        private void UserControl_Initialized(object sender, EventArgs e)
        {

        }


        /// <summary>
        /// Restores the normal Connected and Disconnected images after the pointer leaves, undoing
        /// Button_MouseEnter. StreamSource and CacheOption must be set between BeginInit and
        /// EndInit, because EndInit reads them to load the image.
        /// </summary>
        private void Button_MouseLeave(object sender, MouseEventArgs e)
        {
            var connectedImg = new BitmapImage();
            connectedImg.BeginInit();
            // OnLoad decodes the whole image during EndInit. The bitmap therefore does not depend
            // on the resource stream after that call, which closes it.
            connectedImg.StreamSource = Application.GetResourceStream(new Uri("pack://application:,,,/Images/Button/Connected.png")).Stream;
            connectedImg.CacheOption = BitmapCacheOption.OnLoad;
            connectedImg.EndInit();
            connectedImg.StreamSource.Dispose();
            ConnectedImage.Source = connectedImg;

            // Repeats the same steps for the disconnected image, so both images switch together
            // whatever State holds.
            var notConnectedImg = new BitmapImage();
            notConnectedImg.BeginInit();
            notConnectedImg.StreamSource = Application.GetResourceStream(new Uri("pack://application:,,,/Images/Button/Disconnected.png")).Stream;
            notConnectedImg.CacheOption = BitmapCacheOption.OnLoad;
            notConnectedImg.EndInit();
            notConnectedImg.StreamSource.Dispose();
            NotConnectedImage.Source = notConnectedImg;
        }

        /// <summary>
        /// Loads the Pressed variants of both images while the pointer is over the button.
        /// Button_MouseLeave swaps them back.
        /// </summary>
        private void Button_MouseEnter(object sender, MouseEventArgs e)
        {
            var connectedImg = new BitmapImage();
            connectedImg.BeginInit();
            connectedImg.StreamSource = Application.GetResourceStream(new Uri("pack://application:,,,/Images/Button/ConnectedPressed.png")).Stream;
            connectedImg.CacheOption = BitmapCacheOption.OnLoad;
            connectedImg.EndInit();
            connectedImg.StreamSource.Dispose();
            ConnectedImage.Source = connectedImg;

            var notConnectedImg = new BitmapImage();
            notConnectedImg.BeginInit();
            notConnectedImg.StreamSource = Application.GetResourceStream(new Uri("pack://application:,,,/Images/Button/DisconnectedPressed.png")).Stream;
            notConnectedImg.CacheOption = BitmapCacheOption.OnLoad;
            notConnectedImg.EndInit();
            notConnectedImg.StreamSource.Dispose();
            NotConnectedImage.Source = notConnectedImg;
        }
    }
}
