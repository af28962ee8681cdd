/*
 * Welcome window that shows either the sign-in and sign-up buttons or a progress bar bound to
 * LoadPercentage. It passes button clicks, visibility changes, closing and the custom About item
 * to subscribers through plain Action events. The window binds to itself, so ApplicationVersion
 * and LoadPercentage reach the view through PropertyChanged. The first time it becomes visible, it
 * hooks its message loop and adds About and Exit items to the system menu.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Interop;
using Calrivel.Extensions;
using System.ComponentModel;
using Calrivel.Resources;
using Calrivel.Views;
using Calrivel.Models;
using Calrivel.Views.Dialogs;

namespace Calrivel
{
    /// <summary>
    /// Interaction logic for WelcomeWindow.xaml
    /// </summary>
    public partial class WelcomeWindow : Window, INotify, INotifyPropertyChanged
    {

        #region Constants
        // Define the custom menu-items.
        public const Int32 WM_SYSCOMMAND = 0x112;
        public const Int32 MF_SEPARATOR = 0x800;
        /// <summary>
        /// With MF_BYPOSITION, the position passed to InsertMenu is a zero-based index into the
        /// menu rather than an item id.
        /// </summary>
        public const Int32 MF_BYPOSITION = 0x400;
        public const Int32 MF_STRING = 0x0;
        /// <summary>
        /// These ids come back as the wParam of WM_SYSCOMMAND when the item is chosen, which is how
        /// WndProc tells the two apart.
        /// </summary>
        public const Int32 ExitMenuId = 1000;
        public const Int32 AboutMenuId = 1001;
        #endregion

        #region Attributes
        public event Action OnSignInClicked;
        public event Action OnSignUpClicked;
        public event Action OnShowAboutClicked;
        public event Action OnVisibilityChanged;
        public event Action<CancelEventArgs> OnWindowClosing;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, Boolean bRevert);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern Boolean InsertMenu(IntPtr hMenu, Int32 wPosition,  Int32 wFlags, Int32 wIDNewItem, String lpNewItem);
        #endregion

        #region Properties
        /// <summary>
        /// The getter always rebuilds the text, e.g. "v" plus the version string. The setter
        /// ignores its value and only raises PropertyChanged, so setting it makes bindings read the
        /// getter again.
        /// </summary>
        public string ApplicationVersion
        {
            get
            {
                return "v" + App.GetVersionString();
            }
            set
            {
                OnPropertyChanged();
            }
        }

        private int loadPercentage = 16;

        /// <summary>
        /// Every set raises PropertyChanged, even when the value is unchanged.
        /// </summary>
        public int LoadPercentage
        {
            get
            {
                return loadPercentage;
            }
            set
            {
                loadPercentage = value;
                OnPropertyChanged();
            }
        }
        #endregion

        #region Initialization
        public WelcomeWindow()
        {
            InitializeComponent();

            versionDisplay.DataContext = this;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            DataContext = this;
            FlowDirection = SettingsHelper.Pagedirection;
        }
        #endregion

        #region AUX methods
        /// <summary>
        /// Hidden rather than Collapsed keeps the layout space of whichever controls are not shown.
        /// </summary>
        public void ButtonsDisplay(bool show)
        {
            // false == hidden.
            // true == visible.
            if (show)
            {
                progressBar.Visibility = Visibility.Hidden;
                btnSignUp.Visibility = Visibility.Visible;
                btnSignIn.Visibility = Visibility.Visible;
            }
            else
            {
                progressBar.Visibility = Visibility.Visible;
                // Binding the progress bar to this window lets later LoadPercentage updates move
                // it.
                progressBar.DataContext = this;
                btnSignUp.Visibility = Visibility.Hidden;
                btnSignIn.Visibility = Visibility.Hidden;
            }
        }
        #endregion

        #region Events


        private void btnSignIn_Click(object sender, RoutedEventArgs e)
        {
            OnSignInClicked();
        }

        private void btnSignUp_Click(object sender, RoutedEventArgs e)
        {
            OnSignUpClicked();
        }

        /// <summary>
        /// OnVisibilityChanged fires on both showing and hiding. The menu is added only when the
        /// window becomes visible, since a window handle is needed for it.
        /// </summary>
        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            OnVisibilityChanged();
            if ((bool)e.NewValue)
                addmenu();
        }

        /// <summary>
        /// Subscribers receive the same args and can set Cancel to keep the window open.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            OnWindowClosing(e);
        }
        #endregion

        #region Static strings
        public StaticStrings AppStrings { get { return StaticStrings.GetInstance(this); } }
        #endregion

        #region Notify Property Changed
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the caller's name, so a set of LoadPercentage raises
        /// "LoadPercentage".
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string property = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
        #endregion

        /// <summary>
        /// Cleared on first use, so later show and hide cycles don't hook WndProc again or insert
        /// duplicate menu items.
        /// </summary>
        bool initializemenu = true;

        private void addmenu()
        {
            if (initializemenu)
            {
                initializemenu = false;

                // The window has a handle once it is visible, which is why this runs from the
                // visibility handler.
                IntPtr windowHandle = new WindowInteropHelper(this).Handle;
                HwndSource source = HwndSource.FromHwnd(windowHandle);
                source.AddHook(new HwndSourceHook(WndProc));

                // Get the Handle for the Forms System Menu.
                IntPtr ApplicationMenu = GetSystemMenu(windowHandle, false);

                // For ID's of standard System-Menu-Items see: http://msdn.microsoft.com/en-us/library/windows/desktop/ms647558(v=vs.85).aspx
                InsertMenu(ApplicationMenu, 5, MF_SEPARATOR | MF_BYPOSITION, 0, string.Empty);

                // These items follow the separator placed at index 5, so About lands at index 6
                // and Exit at 7.
                InsertMenu(ApplicationMenu, 6, MF_BYPOSITION, AboutMenuId, "About");
                InsertMenu(ApplicationMenu, 7, MF_BYPOSITION, ExitMenuId, "Exit");
            }
        }

        /// <summary>
        /// Always returns zero and never sets handled, so every message, including these commands,
        /// still reaches default processing.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_SYSCOMMAND) // Check if its the WM_SYSCOMMAND Message
            {
                // Standard system commands such as Close fall to the default case and are left
                // untouched.
                switch (wParam.ToInt32())
                {
                    case ExitMenuId:
                        // Set the Flag to True, so we can later differ between "Close" and "custom Menu Item clicked".
                        AppCoordinator.skipBalloon = true;
                        AppCoordinator.trayIcon.Visible = false;
                        Application.Current.Shutdown();
                        break;
                    case AboutMenuId:
                        OnShowAboutClicked();
                        break;
                    default:
                        break;
                }
            }
            return IntPtr.Zero;
        }
    }
}
