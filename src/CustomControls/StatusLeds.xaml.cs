/*
 * Shows three indicator lights through the brushes Color1, Color2 and Color3, which are set from
 * application resources as ConnectionStatus and Level change. Both properties share
 * OnDependencyChanged. For Disconnected, Error and Connected it stops any animation and picks
 * steady colours. For Connecting and Disconnecting it turns every light grey and starts a
 * repeating timer. Each tick runs on a timer thread, advances animStep through a four-frame
 * pattern chosen by animconnecting, and hands every colour change to the UI dispatcher. The timer,
 * step and pattern flag are instance state shared by the UI-thread callback and the tick handler.
 */
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Calrivel.VPN;

namespace Calrivel.CustomControls
{
    /// <summary>
    /// Interaction logic for StatusLeds.xaml
    /// </summary>
    public partial class StatusLeds : UserControl
    {
        /// <summary>
        /// Changes run through OnDependencyChanged, which fires only when the new value differs from
        /// the old one. Setting the same Level twice does not repaint the lights.
        /// </summary>
        public static readonly DependencyProperty level = DependencyProperty.Register("Level", typeof(byte), typeof(StatusLeds), new PropertyMetadata((byte)0, OnDependencyChanged));
        /// <summary>
        /// Shares the change callback with Level. The default is Disconnected and the Color
        /// defaults already show the disconnected colour, so a new control matches that state
        /// before the callback ever fires.
        /// </summary>
        public static readonly DependencyProperty connectionStatus = DependencyProperty.Register("ConnectionStatus", typeof(ConnectionStates), typeof(StatusLeds), new PropertyMetadata(ConnectionStates.Disconnected, OnDependencyChanged));

        /// <summary>
        /// The default brush is looked up in Application.Current.Resources once, when the class's
        /// static fields are initialised. Every instance then shares that one brush as its default.
        /// </summary>
        public static readonly DependencyProperty color1 = DependencyProperty.Register("Color1", typeof(Brush), typeof(StatusLeds), new PropertyMetadata(Application.Current.Resources["StatusDisconnected"]));
        public static readonly DependencyProperty color2 = DependencyProperty.Register("Color2", typeof(Brush), typeof(StatusLeds), new PropertyMetadata(Application.Current.Resources["StatusDisconnected"]));
        public static readonly DependencyProperty color3 = DependencyProperty.Register("Color3", typeof(Brush), typeof(StatusLeds), new PropertyMetadata(Application.Current.Resources["StatusDisconnected"]));

        /// <summary>
        /// Set by this control's most recent startAnimation call. TimerTick reads it to choose
        /// between the green and the yellow pattern.
        /// </summary>
        bool animconnecting = true;
        /// <summary>
        /// Holds the current animation timer. Both startAnimation and stopAnimation stop and
        /// dispose it, and startAnimation then replaces it.
        /// </summary>
        Timer aTimer;
        /// <summary>
        /// Frame index from 0 to 3. startAnimation resets it to 0 and only TimerTick advances it.
        /// </summary>
        int animStep;

        /// <summary>
        /// Branches on e.Property.Name because one callback serves both properties. Whichever of
        /// ConnectionStatus and Level changed last decides the colours. While an animation runs,
        /// its next tick overwrites any colours that Level set.
        /// </summary>
        private static void OnDependencyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            StatusLeds leds = (StatusLeds)sender;

            if (e.Property.Name == "ConnectionStatus")
            {
                // Disconnected and Error give the same result: the animation stops and all three
                // lights show StatusDisconnected.
                if (leds.ConnectionStatus == ConnectionStates.Disconnected)
                {
                    leds.stopAnimation();

                    leds.Color1 = (Brush)Application.Current.Resources["StatusDisconnected"];
                    leds.Color2 = (Brush)Application.Current.Resources["StatusDisconnected"];
                    leds.Color3 = (Brush)Application.Current.Resources["StatusDisconnected"];
                }
                else if (leds.ConnectionStatus == ConnectionStates.Error)
                {
                    leds.stopAnimation();

                    leds.Color1 = (Brush)Application.Current.Resources["StatusDisconnected"];
                    leds.Color2 = (Brush)Application.Current.Resources["StatusDisconnected"];
                    leds.Color3 = (Brush)Application.Current.Resources["StatusDisconnected"];
                }
                else if (leds.ConnectionStatus == ConnectionStates.Connected)
                {
                    // Stops the animation before painting, so a queued frame finds its timer
                    // disabled and leaves the steady colour in place.
                    leds.stopAnimation();

                    leds.Color1 = (Brush)Application.Current.Resources["StatusConnected"];
                    leds.Color2 = (Brush)Application.Current.Resources["StatusConnected"];
                    leds.Color3 = (Brush)Application.Current.Resources["StatusConnected"];
                }
                else if (leds.ConnectionStatus == ConnectionStates.Connecting)
                {
                    // Turns all lights grey at once, because the first animation frame comes only
                    // after the 350 ms interval.
                    leds.Color1 = (Brush)Application.Current.Resources["BVGrey"];
                    leds.Color2 = (Brush)Application.Current.Resources["BVGrey"];
                    leds.Color3 = (Brush)Application.Current.Resources["BVGrey"];

                    leds.startAnimation(true);
                }
                else if (leds.ConnectionStatus == ConnectionStates.Disconnecting)
                {
                    leds.Color1 = (Brush)Application.Current.Resources["BVGrey"];
                    leds.Color2 = (Brush)Application.Current.Resources["BVGrey"];
                    leds.Color3 = (Brush)Application.Current.Resources["BVGrey"];

                    // Passing false selects the yellow pattern in TimerTick.
                    leds.startAnimation(false);
                }
            }
            else if (e.Property.Name == "Level")
            {
                // Level counts lit lights from the left: 0 lights none, 1 the first, 2 the first
                // two, and any value from 3 up to 255 all three. For example, Level 7 falls to
                // default and lights all three with StatusConnected.
                switch (leds.Level)
                {
                    case 0:
                        leds.Color1 = (Brush)Application.Current.Resources["BVGrey"];
                        leds.Color2 = (Brush)Application.Current.Resources["BVGrey"];
                        leds.Color3 = (Brush)Application.Current.Resources["BVGrey"];
                        break;
                    case 1:
                        leds.Color1 = (Brush)Application.Current.Resources["StatusConnected"];
                        leds.Color2 = (Brush)Application.Current.Resources["BVGrey"];
                        leds.Color3 = (Brush)Application.Current.Resources["BVGrey"];
                        break;
                    case 2:
                        leds.Color1 = (Brush)Application.Current.Resources["StatusConnected"];
                        leds.Color2 = (Brush)Application.Current.Resources["StatusConnected"];
                        leds.Color3 = (Brush)Application.Current.Resources["BVGrey"];
                        break;
                    default:
                        leds.Color1 = (Brush)Application.Current.Resources["StatusConnected"];
                        leds.Color2 = (Brush)Application.Current.Resources["StatusConnected"];
                        leds.Color3 = (Brush)Application.Current.Resources["StatusConnected"];

                        break;
                }


            }
        }

        /// <summary>
        /// Replacing the timer rather than reusing it means a call during an animation restarts the
        /// pattern at frame 0 with the new animconnecting value. The interval is 350 ms and
        /// AutoReset repeats it, so one full cycle of four frames takes 1.4 s.
        /// </summary>
        private void startAnimation(bool connecting = true)
        {
            animconnecting = connecting;
            if (aTimer != null)
            {
                aTimer.Stop();
                aTimer.Dispose();
            }
            animStep = 0;
            aTimer = new System.Timers.Timer(350);
            aTimer.Elapsed += TimerTick;
            aTimer.AutoReset = true;
            aTimer.Enabled = true;

        }

        /// <summary>
        /// This handler runs off the UI thread. The dependency properties belong to the dispatcher
        /// thread, so every colour change goes through Dispatcher.Invoke, and is dropped there when
        /// the timer has been stopped meanwhile, so steady colours set after the stop stay. A tick
        /// that comes while the previous one still waits is skipped, so animStep moves one step at
        /// a time.
        /// </summary>
        private void TimerTick(object source, ElapsedEventArgs e)
        {
            // Locks on the timer object passed as source. TryEnter fails only while another tick
            // of the same timer still holds the lock.
            if (!System.Threading.Monitor.TryEnter(source))
                return;
            try
            {
                // With no current Application there are no resources or dispatcher to use, so the
                // tick does nothing.
                if (Application.Current != null)
                {
                    if (animconnecting)
                    {
                        // Connecting pattern: frames 0 to 2 light one, two and then three lights
                        // green, and frame 3 turns them all grey before the cycle repeats.
                        switch (animStep)
                        {
                            case 0:
                                // Invoke blocks this timer thread until the UI thread has run the
                                // change at Background priority. Together with the held lock, this
                                // keeps overlapping ticks from applying frames out of order.
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    if (!((Timer)source).Enabled)
                                        return;
                                    Color1 = (Brush)Application.Current.Resources["StatusConnected"];
                                    Color2 = (Brush)Application.Current.Resources["BVGrey"];
                                    Color3 = (Brush)Application.Current.Resources["BVGrey"];
                                }, DispatcherPriority.Background);
                                break;
                            case 1:
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    if (!((Timer)source).Enabled)
                                        return;
                                    Color1 = (Brush)Application.Current.Resources["StatusConnected"];
                                    Color2 = (Brush)Application.Current.Resources["StatusConnected"];
                                    Color3 = (Brush)Application.Current.Resources["BVGrey"];

                                }, DispatcherPriority.Background);
                                break;
                            case 2:
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    if (!((Timer)source).Enabled)
                                        return;
                                    Color1 = (Brush)Application.Current.Resources["StatusConnected"];
                                    Color2 = (Brush)Application.Current.Resources["StatusConnected"];
                                    Color3 = (Brush)Application.Current.Resources["StatusConnected"];

                                }, DispatcherPriority.Background);
                                break;
                            case 3:
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    if (!((Timer)source).Enabled)
                                        return;
                                    Color1 = (Brush)Application.Current.Resources["BVGrey"];
                                    Color2 = (Brush)Application.Current.Resources["BVGrey"];
                                    Color3 = (Brush)Application.Current.Resources["BVGrey"];

                                }, DispatcherPriority.Background);
                                break;
                        }

                        // Wraps the step within 0 to 3; after frame 3, (3 + 1) % 4 gives 0. The
                        // step still advances when the dispatcher skipped the frame because the
                        // timer had stopped.
                        animStep = (animStep + 1) % 4;
                    }
                    else
                    {
                        // Disconnecting pattern: the same order as above, with BVYellow in place
                        // of StatusConnected.
                        switch (animStep)
                        {
                            case 0:
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    if (!((Timer)source).Enabled)
                                        return;
                                    Color1 = (Brush)Application.Current.Resources["BVYellow"];
                                    Color2 = (Brush)Application.Current.Resources["BVGrey"];
                                    Color3 = (Brush)Application.Current.Resources["BVGrey"];
                                }, DispatcherPriority.Background);
                                break;
                            case 1:
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    if (!((Timer)source).Enabled)
                                        return;
                                    Color1 = (Brush)Application.Current.Resources["BVYellow"];
                                    Color2 = (Brush)Application.Current.Resources["BVYellow"];
                                    Color3 = (Brush)Application.Current.Resources["BVGrey"];

                                }, DispatcherPriority.Background);
                                break;
                            case 2:
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    if (!((Timer)source).Enabled)
                                        return;
                                    Color1 = (Brush)Application.Current.Resources["BVYellow"];
                                    Color2 = (Brush)Application.Current.Resources["BVYellow"];
                                    Color3 = (Brush)Application.Current.Resources["BVYellow"];

                                }, DispatcherPriority.Background);
                                break;
                            case 3:
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    if (!((Timer)source).Enabled)
                                        return;
                                    Color1 = (Brush)Application.Current.Resources["BVGrey"];
                                    Color2 = (Brush)Application.Current.Resources["BVGrey"];
                                    Color3 = (Brush)Application.Current.Resources["BVGrey"];

                                }, DispatcherPriority.Background);
                                break;
                        }

                        animStep = (animStep + 1) % 4;
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // ignoring
            }
            finally
            {
                // Releasing the lock in finally means an exception in any frame cannot leave it
                // held and make every later tick skip. An aborted dispatcher operation raises
                // TaskCanceledException before animStep is updated, so the next tick tries the
                // same frame again.
                System.Threading.Monitor.Exit(source);
            }

        }

        /// <summary>
        /// Stops and disposes the current timer but leaves animStep and animconnecting unchanged,
        /// and startAnimation resets the step when an animation starts again. Does nothing when no
        /// timer has been created yet.
        /// </summary>
        private void stopAnimation()
        {
            if (aTimer != null)
            {
                aTimer.Stop();
                aTimer.Dispose();
            }

        }

        /// <summary>
        /// An assignment that changes the value runs OnDependencyChanged synchronously, so the
        /// timer is started or stopped before the setter returns.
        /// </summary>
        public ConnectionStates ConnectionStatus
        {
            get
            {
                return (ConnectionStates)GetValue(connectionStatus);
            }
            set
            {
                SetValue(connectionStatus, value);
            }
        }

        /// <summary>
        /// Accepts any byte value, and every value above 2 shows three lit lights.
        /// </summary>
        public byte Level
        {
            get
            {
                return (byte)GetValue(level);
            }
            set
            {
                SetValue(level, value);
            }
        }

        /// <summary>
        /// Written by OnDependencyChanged on the UI thread and by TimerTick through the dispatcher.
        /// A value assigned from outside lasts only until the next status change, Level change or
        /// animation frame.
        /// </summary>
        public Brush Color1
        {
            get
            {
                return (Brush)GetValue(color1);
            }
            set
            {
                SetValue(color1, value);
            }
        }

        public Brush Color2
        {
            get
            {
                return (Brush)GetValue(color2);
            }
            set
            {
                SetValue(color2, value);
            }
        }

        public Brush Color3
        {
            get
            {
                return (Brush)GetValue(color3);
            }
            set
            {
                SetValue(color3, value);
            }
        }


        public StatusLeds()
        {
            InitializeComponent();
        }
    }
}
