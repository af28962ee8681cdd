/*
 * Runs a WPF VPN client from one coordinator. It builds the tray icon and its menu, creates each
 * page on first use and caches it, swaps pages into the single welcome window, and reacts to
 * connection, sign-in and data-fetch events. Start must run first: it checks the drivers, creates
 * the connection wrapper, subscribes the handlers and begins sign-in on a background task. A
 * successful sign-in fetches user data and servers, and AfterFirstDataFetch then shows the connect
 * page and starts a five-minute server refresh. Shared flags tie the handlers together, and UI
 * work is queued on the dispatcher at Background priority.
 */
using Microsoft.AppCenter.Analytics;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using Calrivel.Commands;
using Calrivel.CustomControls;
using Calrivel.Models;
using Calrivel.Networking;
using Calrivel.Resources;
using Calrivel.ViewModels;
using Calrivel.VPN;
using Calrivel.Views;
using Calrivel.Views.Dialogs;
using Application = System.Windows.Application;
using KeyBinding = System.Windows.Input.KeyBinding;
using Page = System.Windows.Controls.Page;
using MenuItem = System.Windows.Forms.MenuItem;
using Timer = System.Threading.Timer;
using Icon = System.Drawing.Icon;
using MessageBox = System.Windows.MessageBox;

namespace Calrivel
{
	/// <summary>
	/// Pages and timers are instance fields. The window, tray icon, mini location page and current
	/// page are static, so static helpers such as AlertPopup and GetCurrentWindowLocation can reach
	/// them.
	/// </summary>
	internal class AppCoordinator
	{
		/// <summary>
		/// The single host window. Every Show*View method replaces its Content instead of opening
		/// another window.
		/// </summary>
		public static WelcomeWindow welcomeWindow;
		private LoginPage loginView;
		private ConnectPage connectView;                                
		private SelectLocationPage locationView;
		private SettingsPage settingsView;                                
		private GeneralSettingsPage generalSettingsView;                                
		private AccountPage accountView;
		private AboutPage aboutView; 
		private ChangePasswordPage changePasswordView; 
        private SupportRequestPage supportRequestView;
		private ToolsPage toolsView;
		private IPCheckPage ipcheckView;
		private SplitTunnelingPage splitTunnelingView;
		private ConnectionSettingsPage connectionSettingsView;
		private ProtocolPage protocolPageView;
		/// <summary>
		/// Created on the first tray click after sign-in and reused afterwards. It shares the
		/// connect page's view model.
		/// </summary>
		private MiniView miniView;
		public static MiniSelectLocationPage miniLocationPage;
		private VPNConnectionWrapper connection;
        /// <summary>
        /// Each page is appended once, when its Show method first creates it.
        /// </summary>
        public static List<Page> currentPages = new List<Page>();
		/// <summary>
		/// Typed as object because it holds either the WelcomeWindow or a Page. AlertPopup shows
		/// alerts on it, and GetCurrentWindowLocation reads the bounds of the window hosting it.
		/// </summary>
		private static object currentPage;
		/// <summary>
		/// Fires every five minutes once the first server list has arrived. It is disposed on
		/// sign-out and exit.
		/// </summary>
		private System.Threading.Timer serverRefreshTimer;
		/// <summary>
		/// Exists only while connected. StartPing replaces it and StopPing clears it.
		/// </summary>
		private System.Threading.Timer serverPingTimer;
		public static System.Windows.Forms.NotifyIcon trayIcon = new System.Windows.Forms.NotifyIcon();
		/// <summary>
		/// True while the tray mini view is shown. While it is set, the state handler skips the
		/// retry messages and the automatic reconnect.
		/// </summary>
		private static bool miniViewActive = false;
		/// <summary>
		/// issplittunnel and ismonitoring make sure split tunnelling and adapter monitoring are
		/// switched on only while off, and off only while on.
		/// </summary>
		private bool issplittunnel;
		private bool ismonitoring;
		/// <summary>
		/// Stops a second post-login problem popup from opening while one is up. Each button of
		/// that popup resets it.
		/// </summary>
		private bool afterLoginProblemPopupUp = false;
		private bool isUserSignedIn = false;
		/// <summary>
		/// Counts server-list fetches that came back empty after sign-in. It is reset on each
		/// sign-in.
		/// </summary>
		private int ServerFetchCount;
		/// <summary>
		/// Set when a timed refresh subscribes ServerListFetch and cleared when a non-empty list
		/// arrives, so timer ticks don't stack subscriptions.
		/// </summary>
		private bool ServerRefreshOngoing;
		/// <summary>
		/// userDataFetched and userDataOk are written by UserRelatedFetched and polled by
		/// AfterFirstDataFetch.
		/// </summary>
		private bool userDataFetched = false;
		private bool userDataOk = false;
		/// <summary>
		/// False while a kill-switch block notice is up. UnblockInternetOnUserOk sets it back to
		/// true.
		/// </summary>
		private bool cantempblock = true;
		/// <summary>
		/// autoconnectinprogress stops another server switch from starting while a
		/// disconnect-then-connect sequence runs. autoconnectwaitingfordisconnect lets that
		/// sequence's own Disconnected event pass without clearing it.
		/// </summary>
		private bool autoconnectinprogress = false;
		private bool autoconnectwaitingfordisconnect = false;
		/// <summary>
		/// canshowprompt and canshowconnectprompt keep the exit dialog and the server-switch dialog
		/// from opening twice. Each dialog's third callback sets its flag back.
		/// </summary>
		private bool canshowprompt = true;
		private bool canshowconnectprompt = true;
		/// <summary>
		/// Set by exit paths just before the main window hides, so the minimised-to-tray balloon is
		/// not shown. The visibility handler resets it after one hide.
		/// </summary>
		public static bool skipBalloon = false;
		/// <summary>
		/// Writes to the application log only.
		/// </summary>
		public static void DebugOutput(string msg)
		{
			Log.Add(msg);
		}
		/// <summary>
		/// Does nothing while no page has been recorded in currentPage, so messages raised before
		/// the first page is shown are dropped.
		/// </summary>
		public static void AlertPopup(string msg, Action submitted = null, Action cancelled = null, bool showLink = false, string OKText = "OK", string CancelText = "Cancel", bool showCancel = false, bool showIcon = true)
		{
			if (currentPage != null)
				PageExtensions.ShowAlert(currentPage, msg, showLink, submitted, cancelled, OKText, CancelText, showCancel, showIcon);
		}

		/// <summary>
		/// Both buttons of the kill-switch notice call this, so the block lasts until the user
		/// answers.
		/// </summary>
		private void UnblockInternetOnUserOk()
		{
			WFPWrapper.UnblockInternet();
			cantempblock = true;
		}
		/// <summary>
		/// The block and the alert are queued on the dispatcher, so this can be called from the
		/// state handler on any thread.
		/// </summary>
		private void BlockInternetUntilUserOk()
		{
			//dedup popup
			if (cantempblock)
			{
				// Cleared before queuing, so a second unexpected Disconnected that arrives while
				// the alert is pending queues nothing more.
				cantempblock = false;
				Application.Current.Dispatcher.Invoke(() =>
				{
					WFPWrapper.BlockInternet();
					PageExtensions.ShowAlert(currentPage, StaticStrings.KILL_SWITCH_NOTICE, false, UnblockInternetOnUserOk, UnblockInternetOnUserOk, "Ok", "Cancel", false);
				}, System.Windows.Threading.DispatcherPriority.Background);
			}
				
		}
		/// <summary>
		/// Only writes the startup banner with version, edition and architecture. All setup happens
		/// in Start.
		/// </summary>
		public AppCoordinator()
		{
			Log.Add("**********************************************************************************");
			Log.Add("*****************************  Startup: " + App.GetVersionString()+" (" + App.getWindowsEdition() + "; " + (App.isARM64()?"Arm64 ":"Intel ") + (App.is64bits()?" x64":" x86" )+")"); 
			Log.Add("**********************************************************************************");
		}
		/// <summary>
		/// Inserts Connect and Settings just before the third existing item. The base menu
		/// [show/hide, separator, About, Exit] becomes [show/hide, separator, Connect, Settings,
		/// About, Exit]. Old Connect and Settings entries are filtered out, so a second call gives
		/// the same six items.
		/// </summary>
		public void addConnectedTrayMenuEntries()
		{
			try
			{
				MenuItem connectMenuItem = new MenuItem();
				connectMenuItem.Text = StaticStrings.TRAY_MENU_CONNECT;
				connectMenuItem.Tag = "connect";
				connectMenuItem.Click += connectMenuItem_Click;

				MenuItem settingsMenuItem = new MenuItem();
				settingsMenuItem.Text = StaticStrings.TRAY_MENU_SETTINGS;
				settingsMenuItem.Click += settingsMenuItem_Click;

				// Counts every original item, filtered ones included, so the insertion point is
				// always the third original position.
				byte count = 0;
				List<MenuItem> entries = new List<MenuItem>();
				foreach (MenuItem item in trayIcon.ContextMenu.MenuItems)
				{
					// A menu with fewer than three items never reaches this count, so no entries
					// are added to it.
					if (count == 2)
					{
						entries.Add(connectMenuItem);
						entries.Add(settingsMenuItem);
					}
					// Connect entries are matched by their tag and Settings entries by their
					// localised text.
					if (item.Text != StaticStrings.TRAY_MENU_SETTINGS && (string)item.Tag != "connect")
					{
						entries.Add(item);
					}
					count++;
				}
				// Clearing and then adding the whole array applies the new order in one step.
				trayIcon.ContextMenu.MenuItems.Clear();
				trayIcon.ContextMenu.MenuItems.AddRange(entries.ToArray());
			}
			catch(Exception e)
			{
				DebugOutput("Exception addConnectedTrayMenuEntries: " + e.Message);
			}
		}
		/// <summary>
		/// Used on sign-out. It drops Connect and Settings with the same matching as
		/// addConnectedTrayMenuEntries and keeps the base items in order.
		/// </summary>
		public void removeConnectedTrayMenuEntries()
		{
			try
			{
				List<MenuItem> entries = new List<MenuItem>();
				foreach (MenuItem item in trayIcon.ContextMenu.MenuItems)
				{
					if (item.Text != StaticStrings.TRAY_MENU_SETTINGS && (string)item.Tag != "connect")
						entries.Add(item);
				}
				trayIcon.ContextMenu.MenuItems.Clear();
				trayIcon.ContextMenu.MenuItems.AddRange(entries.ToArray());
			}
			catch (Exception e)
			{
				DebugOutput("Exception removeConnectedTrayMenuEntries: " + e.Message);
			}
		}
		/// <summary>
		/// Builds the base tray menu. MinimizeApp and RestoreApp relabel item 0, so show/hide has
		/// to stay first.
		/// </summary>
		public void configureContextMenu()
		{
			try{
				System.Windows.Forms.ContextMenu cMenu = new System.Windows.Forms.ContextMenu();
				MenuItem showHideButton = new MenuItem();
				MenuItem exitButton = new MenuItem();
				MenuItem aboutButton = new MenuItem();

				cMenu.MenuItems.AddRange(new MenuItem[] {
				showHideButton,
				new MenuItem("-"),
				aboutButton,
				exitButton});

				showHideButton.Text = StaticStrings.TRAY_MENU_MINIMIZE;
				showHideButton.Tag = "showhide";
				showHideButton.Click += showHideMenuItem_Click;

				aboutButton.Text = "About";
				aboutButton.Tag = "about";
				aboutButton.Click += About_Click;

				exitButton.Text = StaticStrings.TRAY_MENU_EXIT;
				exitButton.Tag = "quit";
				exitButton.Click += quitMenuItem_Click;

				trayIcon.ContextMenu = cMenu;

				// The icon is read from the application's embedded resources through a pack URI.
				System.IO.Stream iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/Images/Application/icon_disconnected.ico")).Stream;
				trayIcon.Icon = new Icon(iconStream);
				trayIcon.Visible = true;

				trayIcon.Click += trayIcon_Click;
				trayIcon.DoubleClick += trayIcon_DoubleClick;
			}
			catch (Exception e)
			{
				DebugOutput("Exception configureContextMenu: " + e.Message);
			}
		}
		/// <summary>
		/// Maps a connection state onto the tray icon and the Connect item's label. Connecting only
		/// relabels the item as cancel. Connected sets the connected icon and the Disconnect label.
		/// Every other state, including Disconnecting and Error, restores the disconnected icon and
		/// the Connect label.
		/// </summary>
		private void updateTrayMenu(Calrivel.VPN.ConnectionStates state)
		{
			try
			{
				switch (state)
				{
					case Calrivel.VPN.ConnectionStates.Connecting:
						foreach (MenuItem item in trayIcon.ContextMenu.MenuItems)
						{
							if (item.Tag ==(object) "connect")
							{
								item.Text = StaticStrings.TRAY_MENU_CANCEL_CONNECTION;
								break;
							}
						}
						break;
					case Calrivel.VPN.ConnectionStates.Connected:
						System.IO.Stream connectedStream = Application.GetResourceStream(new Uri("pack://application:,,,/Images/Application/icon_connected.ico")).Stream;
						// The icon it replaces is disposed, so no icon handles pile up.
						Icon replacedIcon = trayIcon.Icon;
						trayIcon.Icon = new Icon(connectedStream);
						replacedIcon?.Dispose();

						foreach (MenuItem item in trayIcon.ContextMenu.MenuItems)
						{
							if (item.Tag == (object)"connect")
							{
								item.Text = StaticStrings.TRAY_MENU_DISCONNECT;
								break;
							}
						}
						break;
					default:
						System.IO.Stream defaultStream = Application.GetResourceStream(new Uri("pack://application:,,,/Images/Application/icon_disconnected.ico")).Stream;
						Icon previousIcon = trayIcon.Icon;
						trayIcon.Icon = new Icon(defaultStream);
						previousIcon?.Dispose();
						foreach (MenuItem item in trayIcon.ContextMenu.MenuItems)
						{
							if (item.Tag == (object)"connect")
							{
								item.Text = StaticStrings.TRAY_MENU_CONNECT;
								break;
							}
						}
						break;
				}
			}
			catch (Exception e)
			{
				DebugOutput("Exception updateTrayMenu: " + e.Message);
			}
		}
		/// <summary>
		/// Toggles the mini view near the pointer, but only while the main window is hidden and the
		/// user is signed in. Otherwise the click does nothing beyond the delay.
		/// </summary>
		private void trayIcon_Click(object sender, EventArgs e)
		{
			try
			{
				// Waits a quarter second before toggling.
				Thread.Sleep(250);
			}catch {
			}

			try
            {
				// isUserSignedIn becomes true only after ShowConnectView has run in
				// AfterFirstDataFetch, so connectView already exists when the mini view copies its
				// DataContext.
				if (!welcomeWindow.IsVisible && isUserSignedIn)
				{
					if (miniView == null)
					{
						miniView = new MiniView();
						// Sharing the connect page's view model keeps the selected server and
						// status in step between the two views.
						miniView.DataContext = connectView.DataContext;
						miniView.OnSettingsClicked += () =>
						{
							RestoreApp();
							ShowSettingsView();
						};
						// The mini location page is built on the first location click and then
						// reused. It gets its own SelectLocationViewModel with no page reference.
						miniView.OnLocationClicked += () =>
						{
							if (miniLocationPage == null)
							{
								miniLocationPage = new MiniSelectLocationPage();
								var locationViewModel = new SelectLocationViewModel(miniLocationPage.locationsListing, null);
								miniLocationPage.DataContext = locationViewModel;

								miniLocationPage.OnBackClicked += () =>
								{
									miniView.Content = miniView.contentGrid;
								};
								miniLocationPage.OnSelectionChange += locationViewModel.SelectedServerChanged;

								miniLocationPage.OnOptionsClick += locationViewModel.OptionsClicked;
								// This subscription keeps the mini list current whenever DataFetch
								// publishes a new server list.
								Calrivel.Networking.DataFetch.ServersUpdated += locationViewModel.ReceiveServerUpdate;

								locationViewModel.OnServerListRefresh += () =>
								{
									Application.Current.Dispatcher.Invoke(() =>
									{
										((ConnectPageViewModel)connectView.DataContext).OnPropertyChanged("SelectedServer");
									}, System.Windows.Threading.DispatcherPriority.Background);

								};
								// Unlike the main location page's handler, this one never shows
								// the switch prompt. It switches servers directly when
								// AutoConnectOnServerSelect is set.
								locationViewModel.OnServerSelect += (Models.Server server) =>
								{
									if (SettingsHelper.AnalyticsActivated)
									{
										Analytics.TrackEvent("server_selected", new Dictionary<string, string>
										{
											{ "server", server.Address }
										});
									}

									try
									{
										// Selections that arrive while the mini view is hidden are
										// ignored.
										if (miniView.IsVisible)
										{
											if (connectView != null)
											{
												if (miniLocationPage != null)
												{
													miniLocationPage.DeselectAll();
												}
												if (locationView != null)
												{
													locationView.DeselectAll();
													locationView.MarkServersSelected(server.ID);
												}
												// Choosing the current server again, or choosing one
												// while an automatic switch is running, only updates
												// the selection marks.
												if (SettingsHelper.CurrentServer != server && !autoconnectinprogress)
												{
													if (SettingsHelper.AutoConnectOnServerSelect)
													{
														((ConnectPageViewModel)connectView.DataContext).SelectedServer = server;
														miniView.Content = miniView.contentGrid;
														DebugOutput("Auto Connecting on server changed");							
														// When already disconnected, a single ConnectPressed
														// call starts the connection.
														if (connection.ConnectionState == ConnectionStates.Disconnected)
														{
															Task.Run(() =>
															{
																Application.Current.Dispatcher.Invoke(() =>
																{
																	DebugOutput("Connecting to server with current state " + connection.ConnectionState.ToString());
																	((ConnectPageViewModel)connectView.DataContext).ConnectPressed(true);
																}, System.Windows.Threading.DispatcherPriority.Background);
															});
														}
														else if (connection.ConnectionState != ConnectionStates.Error)
														{
															// For any state other than Disconnected and Error,
															// the first ConnectPressed is logged as a
															// disconnect. The task then polls every 100 ms until
															// the state reads Disconnected and inConnect is
															// false, and calls ConnectPressed again for the new
															// server.
															Task.Run(() =>
															{
																Application.Current.Dispatcher.Invoke(() =>
																{
																	// Both flags are set on the UI thread before the
																	// first call, so the Disconnected event it causes
																	// leaves autoconnectinprogress set.
																	autoconnectinprogress = true;
																	autoconnectwaitingfordisconnect = true;
																	DebugOutput("Disconnecting before connect");
																	((ConnectPageViewModel)connectView.DataContext).ConnectPressed(true);
																}, System.Windows.Threading.DispatcherPriority.Background);
																// These polling loops run on a pool thread and have
																// no timeout.
																while (connection.ConnectionState != ConnectionStates.Disconnected)
																{
																	Thread.Sleep(100);
																}
																while (connection.inConnect)
																{
																	Thread.Sleep(100);
																}
																Application.Current.Dispatcher.Invoke(() =>
																{
																	//re-enforce
																	DebugOutput("Connecting to server with current state " + connection.ConnectionState.ToString());
																	((ConnectPageViewModel)connectView.DataContext).ConnectPressed(true);
																	// The Connected branch of the state handler clears
																	// this flag too, whichever comes first.
																	autoconnectinprogress = false;
																}, System.Windows.Threading.DispatcherPriority.Background);
															});
														}
													}
													else
													{
														((ConnectPageViewModel)connectView.DataContext).SelectedServer = server;
														miniView.Content = miniView.contentGrid;
													}
												}
											}
											else
											{
												// Without a connect page, the choice is only stored
												// in settings.
												SettingsHelper.CurrentServer = server;
											}

										}
									}
									catch (Exception ex)
                                    {
										DebugOutput("Exception OnServerSelect:" + ex.Message);
									}
								};

								// Favourites are saved from the mini view model's full server
								// list.
								miniLocationPage.OnFavoritesChange += () =>
								{
									SettingsHelper.SaveFavorites(locationViewModel.servers);
								};
							}
							// Every location click swaps the mini view's content to the location
							// page. The back handler restores contentGrid.
							miniView.Content = miniLocationPage;
						};

						miniView.OnOpenMainAppClicked += () =>
						{
							RestoreApp();
						};
					}



					if (miniView != null)
					{
						if (miniView.IsVisible)
						{
							miniViewActive = false;
							try
							{
								miniView.Hide();
							}
							catch { }
						}
						else
						{
							// Passes the pointer's screen position at the moment of the click, as
							// WinForms reports it.
							miniView.setClick(System.Windows.Forms.Control.MousePosition.X, System.Windows.Forms.Control.MousePosition.Y);
							miniViewActive = true;
							try
							{
								miniView.Show();
							}
							catch { }
						}
					}
				}
            }
            catch (Exception ex)
            {
				DebugOutput("Exception trayIcon_Click: " + ex.Message);
            }
        }

		/// <summary>
		/// Restores the main window on a left double-click once the window exists.
		/// </summary>
		private void trayIcon_DoubleClick(object sender, EventArgs e)
		{
			if (((System.Windows.Forms.MouseEventArgs)e).Button == MouseButtons.Left && welcomeWindow != null)
			{
				RestoreApp();
			}
		}
		/// <summary>
		/// Restores the window first when it is hidden, so the About page appears in a visible
		/// window.
		/// </summary>
		private void About_Click(object sender, EventArgs e)
		{
			if (!welcomeWindow.IsVisible)
			{
				RestoreApp();
			}
			ShowAboutView();
		}
		private void showHideMenuItem_Click(object sender, EventArgs e)
		{
			if (welcomeWindow.IsVisible)
				MinimizeApp();
			else
				RestoreApp();
		}
		/// <summary>
		/// Hides the window instead of closing it, so the window and its cached pages survive. The
		/// first menu item is relabelled to offer restoring.
		/// </summary>
		private void MinimizeApp()
		{
			if (trayIcon != null)
				trayIcon.ContextMenu.MenuItems[0].Text = StaticStrings.TRAY_MENU_MAXIMIZE;
			try
            {
				welcomeWindow.Hide();
			}
			catch (Exception ex)
            {
				DebugOutput("MinimizeApp: " + ex.Message);
            }
			
		}
		/// <summary>
		/// Hides the mini view if it is shown, relabels the first menu item, then shows and
		/// activates the main window.
		/// </summary>
		private void RestoreApp()
		{
			if (miniView != null)
            {
				if (miniView.IsVisible)
                {
					miniViewActive = false;
					try
                    {
						miniView.Hide();
					}
					catch { }
				}
            }

			try
			{
				trayIcon.ContextMenu.MenuItems[0].Text = StaticStrings.TRAY_MENU_MINIMIZE;

				try
				{
					welcomeWindow.Show();
					welcomeWindow.Activate();
				}
				catch { }
			}
			catch (Exception ex) {
				DebugOutput("RestoreApp: " + ex.Message);
			}			
		}
		/// <summary>
		/// skipBalloon is set before shutdown so the closing window shows no balloon. Hiding the
		/// icon first removes it from the tray.
		/// </summary>
		private void quitMenuItem_Click(object sender, EventArgs e)
		{
			skipBalloon = true;
			trayIcon.Visible = false;
			Application.Current.Shutdown();
		}
		/// <summary>
		/// The connect page is shown only if the main window is visible. ConnectPressed(true) runs
		/// in either case, so the tray entry works without opening the window.
		/// </summary>
		private void connectMenuItem_Click(object sender, EventArgs e)
		{
			if (welcomeWindow.IsVisible)
			{
				try
				{
					Application.Current.Dispatcher.Invoke(() =>
					{
						try
						{
							ShowConnectView();
						}
						catch { }
					}, System.Windows.Threading.DispatcherPriority.Background);
				}catch { }
			}
			((ConnectPageViewModel)connectView.DataContext).ConnectPressed(true);
		}
		private void settingsMenuItem_Click(object sender, EventArgs e)
		{
			if (!welcomeWindow.IsVisible)
				RestoreApp();
			ShowSettingsView();
		}
		/// <summary>
		/// Does nothing when no ping timer exists.
		/// </summary>
		private void StopPing()
        {
			if (serverPingTimer!=null)
            {
				serverPingTimer.Dispose();
				serverPingTimer = null;
			}
		}
		/// <summary>
		/// Any existing timer is disposed first, so only one ping timer runs. Under WireGuard the
		/// first ping comes after 5 seconds, under other protocols after 1 second, and both repeat
		/// every 60 seconds.
		/// </summary>
		private void StartPing()
        {
			if (serverPingTimer != null)
			{
				serverPingTimer.Dispose();
				serverPingTimer = null;
			}
			if (connection.CurrentProtocol == Protocols.WireGuard)
			{
				serverPingTimer = new Timer(e => ServerPing(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(60));
			}
			else
			{
				serverPingTimer = new Timer(e => ServerPing(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(60));
			}
		}
		/// <summary>
		/// Runs the blocking Ping.Send on a pool task so the timer callback returns at once. Only a
		/// successful reply updates the display, and only while still Connected. Failures and
		/// timeouts leave the old value shown.
		/// </summary>
		private void ServerPing()
        {
			Task.Run(() =>
			{
				try
				{					
					using Ping myPing = new Ping();
					PingReply reply = myPing.Send(connection.CurrentServer.Address);
					if (reply.Status == IPStatus.Success)
					{
						DebugOutput(StaticStrings.PING_TIME +" "+ reply.RoundtripTime.ToString());
						Application.Current.Dispatcher.Invoke(() =>
						{
							if (connection.ConnectionState == ConnectionStates.Connected)
							{
								((ConnectPageViewModel)connectView.DataContext).PingTime = "Ping: " + reply.RoundtripTime.ToString();
							}
						}, System.Windows.Threading.DispatcherPriority.Background);
						
					}
				}
				catch (Exception e)
				{
					DebugOutput("Error while pinging : " + e.Message);
				}
			});
		}
        /// <summary>
        /// Startup sequence in which order matters. Settings, language and the tray menu come
        /// first, then driver checks. The connection is created before events are subscribed, and
        /// the welcome window is shown before the background sign-in whose handlers put pages into
        /// it.
        /// </summary>
        public void Start()
		{
			try
			{
				// Assigns the property to itself so its setter runs again with the stored value.
				SettingsHelper.StartWithWindows = SettingsHelper.StartWithWindows;
			}
			catch(Exception e)
            {
				DebugOutput("An exception has occurred while checking the start with windows option state. " + e.Message);
			}

			SettingsHelper.SetLanguage(SettingsHelper.CurrentLanguage);

			configureContextMenu();
			DebugOutput("Context menu configured");
			SettingsHelper.LoadSplitTunnelingSettings();
			DebugOutput("Split tunneling settings loaded");


			// When the split-tunnelling driver service is missing, three elevated hidden commands
			// run in turn, each waited for: uninstall from the bundled INF, delete the callout
			// service, then install from the INF again. The service is then started, and split
			// tunnelling is turned off in settings if the service still does not exist.
			if (!WFPWrapper.driverServiceExist())
			{
				Process myProcess = new Process();
				ProcessStartInfo inf = new ProcessStartInfo();
				inf.WindowStyle = ProcessWindowStyle.Hidden;
				inf.FileName = "cmd.exe";
				inf.Verb = "runas";
				inf.Arguments = "/C RunDLL32.Exe SETUPAPI.DLL,InstallHinfSection DefaultUninstall 132 " + System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName) + "\\Resources\\driver\\MitevelSplitTunneling.inf";
				myProcess.StartInfo = inf;
				myProcess.Start();
				myProcess.WaitForExit();
				myProcess.Close();

				inf.Arguments = "/C sc delete MitevelWFPCallouts";
				myProcess.StartInfo = inf;
				myProcess.Start();
				myProcess.WaitForExit();
				myProcess.Close();

				inf.Arguments = "/C RunDLL32.Exe syssetup,SetupInfObjectInstallAction DefaultInstall 132 " + System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName) + "\\Resources\\driver\\MitevelSplitTunneling.inf";
				myProcess.StartInfo = inf;
				myProcess.Start();
				myProcess.WaitForExit();
				myProcess.Close();

				DebugOutput("Split tunneling driver reinstall attempt");

				WFPWrapper.StartTunnelService();

				if (!WFPWrapper.driverServiceExist())
				{
					SettingsHelper.SplitTunnelingEnabled = false;
				}
			}
			// The TAP adapter follows the same pattern. The silent installer for the Windows major
			// version runs elevated, and OpenVPN is disabled in settings if no adapter appears
			// afterwards.
			if (!NetworkAdaptersHandler.TapAdapterPresent())
			{
				//run install
				Process myProcess = new Process();
				ProcessStartInfo inf = new ProcessStartInfo();
				inf.WindowStyle = ProcessWindowStyle.Hidden;
				inf.Verb = "runas";
				inf.Arguments = "/S";
				if (App.getWindowsMajorVersion() >= 10)
					inf.FileName = System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName) + "\\Resources\\openvpn\\tap-windows-9.24.2-I601-Win10.exe";
				else
					inf.FileName = System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName) + "\\Resources\\openvpn\\tap-windows-9.24.2-I601-Win7.exe";

				myProcess.StartInfo = inf;
				myProcess.Start();
				myProcess.WaitForExit();
				myProcess.Close();

				if (!NetworkAdaptersHandler.TapAdapterPresent())
				{
					SettingsHelper.EnableOpenVPN = false;
				}
			}

			// Created once after the driver checks. Every handler below, and the connect page's
			// view model, use this same instance for the app's lifetime.
			connection = new VPNConnectionWrapper();

			//necessary to prime the list of network interfaces
			NetworkAdaptersHandler.getNetworkInterfaces(false);

			// The try count shown is one-based: retrycount 0 displays 1. Nothing is shown before
			// the connect page exists or while the mini view is active.
			connection.ConnectionRetry += (int retrycount) =>
			{
				if (connectView != null && !miniViewActive)
				{
					Application.Current.Dispatcher.Invoke(() =>
					{

						((ConnectPageViewModel)connectView.DataContext).WaitMessage = StaticStrings.CONNECTION_RETRY_WAIT_MESSAGE;
						((ConnectPageViewModel)connectView.DataContext).TryMessage = StaticStrings.CONNECTION_RETRY_TRY_COUNT + " "+ (retrycount + 1).ToString();

					}, System.Windows.Threading.DispatcherPriority.Background);
				}
			};

			// Central state handler. It updates analytics, the tray, the split-tunnel page and the
			// stored state, then applies the per-state side effects. After that it decides on an
			// automatic retry, handles balloons and the user-initiated flags, and finally logs.
			connection.StateChanged += state =>
			{
				if(SettingsHelper.AnalyticsActivated)
				{
					Analytics.TrackEvent("connectionstate_changed", new Dictionary<string, string>
					{
						{ "connection_state",  state.ToString()},
						{ "protocol", SettingsHelper.Protocol.ToString() +(SettingsHelper.Protocol == Protocols.OpenVPN?" "+ SettingsHelper.Transport.ToString():"") },
						{ "server", SettingsHelper.CurrentServer.Address },
						{ "parameters",
						(SettingsHelper.SplitTunnelingEnabled?"SplitTunneling On":"SplitTunneling Off")
						+(SettingsHelper.BulletShield?" CalrivelShield On":" CalrivelShield Off")
						+(SettingsHelper.KillSwitch?" KillSwitch On":" KillSwitch Off")}
					});
				}

				updateTrayMenu(state);
				if (splitTunnelingView != null)
				{
					// The split-tunnelling button is disabled while connecting or connected and
					// enabled on Disconnected. Disconnecting and Error leave it as it was.
					if (state == ConnectionStates.Connected || state == ConnectionStates.Connecting)
					{
						Application.Current.Dispatcher.Invoke(() =>
						{
							splitTunnelingView.DisableSplitTunnelingButton();
						}, System.Windows.Threading.DispatcherPriority.Background);
					}
					else if(state == ConnectionStates.Disconnected)
					{
						Application.Current.Dispatcher.Invoke(() =>
						{
							splitTunnelingView.EnableSplitTunnelingButton();
						}, System.Windows.Threading.DispatcherPriority.Background);
					}
				}
				SettingsHelper.ConnectionState = state;
				if (state == ConnectionStates.Error)
				{
					// Error triggers Disconnect on a pool task, so this handler does not wait for
					// it.
					Task.Run(()=> {connection.Disconnect(); });
				}
				if (state == ConnectionStates.Connected)
				{
					autoconnectinprogress = false;
					// A server enters the recent list only after a successful connect.
					SettingsHelper.AddRecentServer(connection.CurrentServer.ID);

					Task.Run(() => {
						Application.Current.Dispatcher.Invoke(() =>
						{
							if (locationView != null)
                            {
								((SelectLocationViewModel)locationView.DataContext).OnPropertyChanged("RecentServers");
							}
						}, System.Windows.Threading.DispatcherPriority.Background);
					});
					StartPing();
					//open the internet
					if (SettingsHelper.KillSwitch && SettingsHelper.BulletShield)
					{
						WFPWrapper.UnblockInternet();
					}
					if (SettingsHelper.SplitTunnelingEnabled)
					{
						if (!issplittunnel)
						{
							// Split tunnelling is turned on once per connection. The flag stops
							// repeated Connected events from turning it on twice.
							NetworkAdaptersHandler.HandleSplitNetworkingDriver(true);
							WFPWrapper.SplitTunnelOn();
							issplittunnel = true;
							// Adds a default route through the first Ethernet adapter's interface
							// number with an elevated hidden command, which is not waited for. The
							// loop stops after that first Ethernet adapter.
							foreach (NetworkAdapter adapter in NetworkAdaptersHandler.getNetworkInterfaces(false))
							{
								if(adapter.Type== NetworkTypes.Ethernet)
                                {
									Process myProcess = new Process();
									ProcessStartInfo inf = new ProcessStartInfo();
									inf.WindowStyle = ProcessWindowStyle.Hidden;
									inf.FileName = "cmd.exe";
									inf.Verb = "runas";
									inf.Arguments = "/C route add 0.0.0.0 mask 0.0.0.0 0.0.0.0 if "+adapter.InterfaceNumber.ToString();
									myProcess.StartInfo = inf;
									myProcess.Start();
									break;
								}
							}
							DebugOutput("Enable split tunnel on connection "+WFPWrapper.hresult);
						}
						if (!ismonitoring)
						{
							NetworkAdaptersHandler.StartMonitoring();
							ismonitoring = true;
						}
					}
				}
				else if(state == ConnectionStates.Disconnected)
                {
					// A Disconnected caused by an automatic server switch clears only the waiting
					// flag, so autoconnectinprogress stays set until the reconnect call. Any other
					// Disconnected clears autoconnectinprogress.
					if(autoconnectwaitingfordisconnect)
					{
						autoconnectwaitingfordisconnect = false;
					}
					else
					{
						autoconnectinprogress = false;
					}
					StopPing();
					// Kill-switch handling depends on who disconnected. On an unexpected
					// disconnect with the shield off, the internet is blocked until the user
					// confirms, but only when connectionattempt is 0, so retries don't raise it
					// again. With the shield on it is blocked at once. A user disconnect blocks
					// only when the shield is also on.
					if (!connection.isUserInitiated)
					{
						if (SettingsHelper.KillSwitch)
						{
							if (!SettingsHelper.BulletShield)
							{							
								if(connection.connectionattempt == 0) // do not kill/re-enable on retry attempts
								{
									BlockInternetUntilUserOk();
								}

							}
							else
							{
								WFPWrapper.BlockInternet();
							}
						}
					}
					else
					{
						StopPing();
						if (SettingsHelper.KillSwitch && SettingsHelper.BulletShield)
						{
							WFPWrapper.BlockInternet();

						}
					}
					// Undoes split tunnelling in the reverse order of the Connected branch: filter
					// off, then driver, then monitoring.
					if (SettingsHelper.SplitTunnelingEnabled)
					{
						if (issplittunnel)
						{
							WFPWrapper.SplitTunnelOff();
							issplittunnel = false;
							DebugOutput("Disable tunnel on disconnection returned " + WFPWrapper.hresult);
							NetworkAdaptersHandler.HandleSplitNetworkingDriver(false);
						}
						if (ismonitoring)
						{
							NetworkAdaptersHandler.StopMonitoring();
							ismonitoring = false;
						}
					}
				}
				else
				{
					// Connecting, Disconnecting and Error all stop the ping timer.
					StopPing();
				}
				if (state == ConnectionStates.Connected||state==ConnectionStates.Disconnected)
				{
					Application.Current.Dispatcher.Invoke(() =>
					{
						((ConnectPageViewModel)connectView.DataContext).WaitMessage = null;
						((ConnectPageViewModel)connectView.DataContext).TryMessage = null;
					}, System.Windows.Threading.DispatcherPriority.Background);
				}
				//autoretry
				if (connection.userObjective == ConnectionStates.Connected && state == ConnectionStates.Disconnected && !miniViewActive )
				{	
					// Retries only when the user wanted Connected and got Disconnected. The retry
					// happens on the first failure, when retry is not disabled and prompts are on.
					// Otherwise, with prompts on, a failure popup is shown. With prompts off,
					// nothing happens. Example: connectionattempt 1 gives the message "2 "
					// followed by the failure text.
					if(connection.connectionattempt < 1 && !connection.GetRetryDisabled() && SettingsHelper.PromptOnFailedAttempts)
                    {
						Task.Run(() => { connection.Connect(false); });
					}else if (SettingsHelper.PromptOnFailedAttempts)// show failure popup
                    {
						string message = (connection.connectionattempt+1)+" " + StaticStrings.CONNECTION_RETRY_FAILED_MESSAGE;
						if (connection.GetRetryDisabled())
							message = StaticStrings.CONNECTION_FAILED_RETRY_NOT_APPLICABLE;
						Application.Current.Dispatcher.Invoke(() =>
						{
							// The first callback opens the location page and the second the
							// protocol page. Ticking "do not ask again" in either turns
							// PromptOnFailedAttempts off.
							PageExtensions.ShowConnectFailedAlert(currentPage, message, donotaskagain=> {
								if (donotaskagain)
									SettingsHelper.PromptOnFailedAttempts = !donotaskagain;
								ShowLocationView();
							}, donotaskagain => {
								if (donotaskagain)
									SettingsHelper.PromptOnFailedAttempts = !donotaskagain;
								ShowConnectionProtocolView();
							});

						}, System.Windows.Threading.DispatcherPriority.Background);
						
					}	
					
				}
				//popup handling
				if (!connection.isUserInitiated)
				{
					// Balloons appear only for changes the user did not start, so pressing Connect
					// shows none.
					switch (state)
					{
						case ConnectionStates.Connecting:
							break;
						case ConnectionStates.Connected:
							trayIcon.ShowBalloonTip(1000, "Calrivel", StaticStrings.STATUS_CONNECTED, trayIcon.BalloonTipIcon);
							break;
						case ConnectionStates.Disconnecting:
							break;
						case ConnectionStates.Disconnected:
							trayIcon.ShowBalloonTip(1000, "Calrivel", StaticStrings.STATUS_DISCONNECTED, trayIcon.BalloonTipIcon);
							break;
						case ConnectionStates.Error:
							break;
						default:
							break;
					}
				}
				else if (connection.userObjective==state)
				{
					// Once the requested state is reached, the objective resets to Disconnected
					// and the user-initiated flag clears, so later changes count as unprompted.
					connection.userObjective = ConnectionStates.Disconnected;
					connection.isUserInitiated = false;
				}else if(connection.userObjective == ConnectionStates.Connected && state == ConnectionStates.Disconnected)
                {
					// A connect the user asked for that ends in Disconnected also clears the flag,
					// so the following changes show balloons again.
					connection.isUserInitiated = false;
                }

				// On Connected the log adds the time since timetoconnect in milliseconds: a
				// difference of 25,000,000 ticks divided by 10,000 ticks per millisecond logs
				// 2500ms.
				DebugOutput("=====================================> ConnectionState: "+state.ToString() +" "+ (state==ConnectionStates.Connected?((DateTime.Now.Ticks - SettingsHelper.timetoconnect) / TimeSpan.TicksPerMillisecond)+"ms":""));
			};



			// Runs on the dispatcher and stops the login spinner. If no page has been recorded yet
			// it shows the welcome view; otherwise it re-enables the welcome buttons and shows the
			// failure message as an alert.
			ApiManager.OnFailedSignIn += (string message) =>
			{
				Application.Current.Dispatcher.Invoke(() => {
					if (loginView != null)
						((LoginViewModel)loginView.DataContext).IsSigningIn = false;
					if (SettingsHelper.AnalyticsActivated)
					{
						Analytics.TrackEvent("user_login", new Dictionary<string, string>
						{
							{ "status", "failed" },
							{ "os", App.GetVersionString()+" (" + App.getWindowsEdition() + "; " + (App.isARM64()?"Arm64 ":"Intel ") + (App.is64bits()?" x64":" x86")},
							{ "message", message }
						});
					}
					DebugOutput("Sign in failed: " + message);
					if (currentPage == null)
					{
						ShowWelcomeView();
					}
					else
					{
						if (welcomeWindow != null)
							welcomeWindow.ButtonsDisplay(true);
						PageExtensions.ShowAlert(currentPage, message);
					}
				}, System.Windows.Threading.DispatcherPriority.Background);				
			};
			// Advances the loader, adds the tray entries, then requests user data and the server
			// list. AfterFirstDataFetch handles the server result and waits for the user data.
			ApiManager.OnSignedIn += () =>
			{
				if (SettingsHelper.AnalyticsActivated)
				{
					Analytics.TrackEvent("user_login", new Dictionary<string, string>
					{
						{ "status", "success" },
						{ "os", App.GetVersionString() + " (" + App.getWindowsEdition() + "; " + (App.isARM64() ? "Arm64 " : "Intel ") + (App.is64bits() ? " x64" : " x86") },
						{ "message", "" }
					});
				}
				incrementLoader();
				DebugOutput("User signed in");
				addConnectedTrayMenuEntries();
				// AfterFirstDataFetch removes this subscription itself after showing the connect
				// page or a problem popup.
				Calrivel.Networking.DataFetch.ServersUpdated += AfterFirstDataFetch;
				// Subscribed once, however often the user signs in again.
				Calrivel.Networking.DataFetch.UserRelatedFetched -= UserRelatedFetched;
				Calrivel.Networking.DataFetch.UserRelatedFetched += UserRelatedFetched;
				// Reset before the fetches, so retry counting and the wait for user data start
				// fresh on each sign-in.
				ServerFetchCount = 0;
				DebugOutput("Get servers triggered");
				userDataFetched = false;
				Calrivel.Networking.DataFetch.GetUserRelated(this);
				Calrivel.Networking.DataFetch.GetServers();
				SettingsHelper.SetLanguage(SettingsHelper.CurrentLanguage);

			};


			// Shown without the sign-in and sign-up buttons while automatic sign-in may run. Later
			// ShowWelcomeView calls turn them on.
			ShowWelcomeView(true, false);
			DebugOutput("Show welcome page");
			//once the login view is showing, the app is configured. WE now initiate the DNS resolution of the API.
			Task.Run(() =>
			{
				// Runs in the background. If internet initialisation succeeds, saved credentials
				// are tried, and without them the welcome view is shown with its buttons. If it
				// fails, an alert is shown whose buttons both close the app.
				DebugOutput("Start Internet Initialization (domain routing)");
				if (ApiManager.initializeInternet())
				{
					//check the login state
					if (!CheckLogin())
					{
						Application.Current.Dispatcher.Invoke(() => {
							ShowWelcomeView();
						}, System.Windows.Threading.DispatcherPriority.Background);
					}
				}
				else
				{
					Application.Current.Dispatcher.Invoke(() => {
						ShowWelcomeView();
						if (currentPage != null)
						{
							PageExtensions.ShowAlert(currentPage, StaticStrings.CANNOT_CONNECT_TO_API, false, () =>
							{
								skipBalloon = true;
								Application.Current.Shutdown();
							},
							() =>
							{
								skipBalloon = true;
								Application.Current.Shutdown();
							}, "Ok", "Cancel", false);
						}
					}, System.Windows.Threading.DispatcherPriority.Background);
				}
				

			});
		}
		/// <summary>
		/// Callback for the timed refresh. Once a non-empty list arrives it unsubscribes and ends
		/// the refresh. An empty list requests servers again at once and keeps both the
		/// subscription and ServerRefreshOngoing set.
		/// </summary>
		private void ServerListFetch()
        {
			if (SettingsHelper.ServersList.Count > 0)
			{
				Calrivel.Networking.DataFetch.ServersUpdated -= ServerListFetch;

				if (locationView == null)//To avoid overwriting the server list on updates when connection view is live
				{
					Application.Current.Dispatcher.Invoke(() =>
					{
						((ConnectPageViewModel)connectView.DataContext).OnPropertyChanged("SelectedServer");

					}, System.Windows.Threading.DispatcherPriority.Background);
				}
				ServerRefreshOngoing = false;
			}
			else
                Calrivel.Networking.DataFetch.GetServers();
		}
		/// <summary>
		/// Returns Top, Left, Height and Width of the window showing currentPage. It returns all
		/// zeros when nothing is recorded, the window is hidden, or any step throws.
		/// </summary>
		public static double[] GetCurrentWindowLocation()
		{
			double[] size = new double[4];

			if (currentPage != null)
			{
				try
				{
					// Checks the runtime type name. A Page is resolved to its host window through
					// Window.GetWindow.
					if (currentPage.GetType().Name == "WelcomeWindow")
					{
						if (((WelcomeWindow)currentPage).IsVisible)
						{
							size[0] = ((WelcomeWindow)currentPage).Top;
							size[1] = ((WelcomeWindow)currentPage).Left;
							size[2] = ((WelcomeWindow)currentPage).Height;
							size[3] = ((WelcomeWindow)currentPage).Width;
						}
					}
					else if ( Window.GetWindow((Page)currentPage) != null && Window.GetWindow((Page)currentPage).IsVisible)
					{
						size[0] = Window.GetWindow((Page)currentPage).Top;
						size[1] = Window.GetWindow((Page)currentPage).Left;
						size[2] = Window.GetWindow((Page)currentPage).Height;
						size[3] = Window.GetWindow((Page)currentPage).Width;
					}
				}
				catch
				{

				}
			}

			return size;
		}
		/// <summary>
		/// Handler for DataFetch.UserRelatedFetched. The sign-in handler removes it before adding
		/// it, so it is subscribed only once.
		/// </summary>
		private void UserRelatedFetched(bool fetchstatus)
		{
			userDataFetched = true;
			userDataOk = fetchstatus;
		}
		/// <summary>
		/// Handles each ServersUpdated after sign-in. An empty list counts as a failure and
		/// triggers a refetch. A non-empty list starts a pool task that waits for the user data,
		/// then shows either a problem popup or the connect page.
		/// </summary>
		private void AfterFirstDataFetch()
		{
			if (SettingsHelper.ServersList.Count > 0)
			{
				incrementLoader();
				Task.Run(() =>{ //these retries seems necessary now, as sometimes data fetch returns true despite some parts badly parsing resulting in false

					// Polls every 100 ms, without a timeout, until UserRelatedFetched has run.
					while (!userDataFetched)
						try
						{
							Thread.Sleep(100);
						}
						catch
						{

						}
					if (!userDataOk)
					{
						if (!afterLoginProblemPopupUp)
                        {
							afterLoginProblemPopupUp = true;
							Calrivel.Networking.DataFetch.ServersUpdated -= AfterFirstDataFetch;
							// No service, with product and profile both fetched, gives the
							// no-service popup. Every other combination gives the generic error
							// popup.
							if (!Calrivel.Networking.DataFetch.gotService && Calrivel.Networking.DataFetch.gotProduct && Calrivel.Networking.DataFetch.gotProfile)
                            {
								Application.Current.Dispatcher.Invoke(() =>
								{
									AlertPopup(StaticStrings.STARTUP_NO_SERVICE
										, () => {
										afterLoginProblemPopupUp = false;
											//Open web browser
											ProcessStartInfo sInfo = new ProcessStartInfo("https://portal.example/account/member");
											sInfo.UseShellExecute = true;
											Process.Start(sInfo);
											ShowWelcomeView();
											if (loginView != null)
												((LoginViewModel)loginView.DataContext).IsSigningIn = false;
									}, () => {
										afterLoginProblemPopupUp = false;
										//open authentication page
										ShowWelcomeView();
										if (loginView != null)
											((LoginViewModel)loginView.DataContext).IsSigningIn = false;
									}, false, StaticStrings.STARTUP_OPEN_WEBSITE, StaticStrings.STARTUP_CANCEL, true);
								}, System.Windows.Threading.DispatcherPriority.Background);								
							}
							else
                            {
								Application.Current.Dispatcher.Invoke(() =>
								{
									AlertPopup(StaticStrings.STARTUP_UNDETERMINED_ERROR
										, () => {
										afterLoginProblemPopupUp = false;
										//open authentication page
										ShowWelcomeView();
										if (loginView != null)
											((LoginViewModel)loginView.DataContext).IsSigningIn = false;
									}, () => {
										afterLoginProblemPopupUp = false;
										//Open support page in browser
										System.Diagnostics.Process.Start(new ProcessStartInfo("https://support.portal.example/"){ UseShellExecute = true});
										ShowWelcomeView();
										if (loginView != null)
											((LoginViewModel)loginView.DataContext).IsSigningIn = false;
									}, false, StaticStrings.STARTUP_OK, StaticStrings.START_CONTACT_SUPPORT, true);
								}, System.Windows.Threading.DispatcherPriority.Background);

							}
						}
						
					}
					else {
					
						Application.Current.Dispatcher.Invoke(() =>
					{
						DebugOutput("Server list retrieved, attempt " + ServerFetchCount);
						//clear loading
						if (loginView != null)
							((LoginViewModel)loginView.DataContext).IsSigningIn = false;
						// The window already exists, so the false argument has no effect. The call
						// resets the content to the grid and turns the buttons on before the
						// connect page replaces it.
						ShowWelcomeView(false);
						ShowConnectView();
						isUserSignedIn=true;
						Task.Run(() => {
							// Runs the update check on a pool task. A dialog appears only when the
							// latest version differs from both the running version and the version
							// the user chose to skip.
							if(ApiManager.UpdateCheck())
                            {
								string ver = SettingsHelper.latestversion;
								string releasenotes = SettingsHelper.releasenotes;
								Application.Current.Dispatcher.Invoke(() =>
								{
									if (ver != App.GetVersionString() && ver != SettingsHelper.UpdateSkip)
                                    {
										// "{b}" becomes a newline, and [ver] and [curver] become
										// the latest and running versions. Ticking the checkbox
										// stores the version as skipped with either button, and
										// the update button also starts the download.
										CustomDialog cdialog = new CustomDialog(StaticStrings.NEW_UPDATE_AVAILABLE2.Replace("{b}", "\n").Replace("[ver]", ver).Replace("[curver]", App.GetVersionString()), StaticStrings.UPDATE_CHECK_TITLE, StaticStrings.UPDATE_BUTTON, StaticStrings.UPDATE_SKIP_BUTTON,true,false,StaticStrings.UPDATE_SKIP_CHECKBOXMESSAGE, (ask) =>
										{
											DownloadUpdate();
											if (ask)
                                            {
												SettingsHelper.UpdateSkip = ver;
											}
										}, (ask) =>
										{
											if (ask)
											{
												SettingsHelper.UpdateSkip = ver;
											}
										}, null, true, releasenotes);
										cdialog.Show();
										cdialog.Topmost = true;
									}
								}, System.Windows.Threading.DispatcherPriority.Background);
							}
						});

						// With ConnectOnStart set, connecting begins as soon as the connect page
						// first appears after sign-in.
						if (SettingsHelper.ConnectOnStart)
						{
							((ConnectPageViewModel)connectView.DataContext).ConnectPressed(true);
						}						
						Calrivel.Networking.DataFetch.ServersUpdated -= AfterFirstDataFetch;
						//start refresh timer
						if (serverRefreshTimer != null)
						{
							serverRefreshTimer.Dispose();
							serverRefreshTimer = null;
						}
						// The first tick comes five minutes after sign-in, then every five
						// minutes. A tick is skipped while the previous refresh is unfinished.
						serverRefreshTimer = new Timer(e =>
						{
							if (!ServerRefreshOngoing)
							{
								ServerRefreshOngoing = true;
								Calrivel.Networking.DataFetch.ServersUpdated += ServerListFetch;
								Calrivel.Networking.DataFetch.GetServers();
							}
						}, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
					}, System.Windows.Threading.DispatcherPriority.Background);}
					
				});
			}
			else
			{
				// Example: counts 1, 2 and 3 each trigger another fetch. The fourth empty result
				// shows the alert with [count] replaced by 4, and both of its buttons close the
				// app.
				ServerFetchCount++;
				if (ServerFetchCount < 4)
				{
					DebugOutput("Get servers list, retry "+ ServerFetchCount);
					Calrivel.Networking.DataFetch.GetServers();
				}
				else
				{
					Application.Current.Dispatcher.Invoke(() =>
					{					
						AlertPopup(StaticStrings.SERVER_LIST_FETCH_FAILED.Replace("[count]",ServerFetchCount.ToString()), () => {
							skipBalloon = true;
							Application.Current.Shutdown();
						}, () => {
							skipBalloon = true;
							Application.Current.Shutdown();
						});
					}, System.Windows.Threading.DispatcherPriority.Background);
				}
			}
		}
		/// <summary>
		/// Downloads on a pool task. On success it offers installation: confirming copies
		/// Updater.exe from the app folder into a folder under the temp path, overwriting any copy
		/// there, starts it hidden and shuts the app down. A failed download shows an information
		/// dialog.
		/// </summary>
		private void DownloadUpdate()
		{
			Task.Run(()=> {
				if (ApiManager.DownloadLatest())
                {
					Application.Current.Dispatcher.Invoke(() =>
					{
						CustomDialog cdialog = new CustomDialog(StaticStrings.NEW_UPDATE_MESSAGE2, StaticStrings.UPDATE_INSTALL_TITLE, StaticStrings.UPDATE_INSTALL_BUTTON, StaticStrings.UPDATE_INSTALL_CANCEL, false, false, "", (ask) =>
						{
							System.IO.File.Copy(System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName) + "\\Updater.exe", System.IO.Path.GetTempPath()+"Calrivel\\Updater.exe", true);

							Process process = new Process
							{
								StartInfo = new ProcessStartInfo(System.IO.Path.GetTempPath()+"Calrivel\\Updater.exe", "")
								{
									CreateNoWindow = true,
									UseShellExecute = false,
									WindowStyle = ProcessWindowStyle.Hidden,
									RedirectStandardInput = true,
									RedirectStandardOutput = true
								}
							};
							process.Start();

							Application.Current.Shutdown();
						}, null, null, true, "");
						cdialog.Show();
						cdialog.Topmost = true;
					}, System.Windows.Threading.DispatcherPriority.Background);
				}
				else
                {
					//could not download
					Application.Current.Dispatcher.Invoke(() =>
					{
						CustomDialog cdialog = new CustomDialog(StaticStrings.UPDATE_DOWNLOAD_FAILED.Replace("{b}","\n"), StaticStrings.UPDATE_DOWNLOAD_TITLE, StaticStrings.STARTUP_OK, "", false, false, "",  null, null, null, false, "");
						cdialog.Show();
						cdialog.Topmost = true;
					}, System.Windows.Threading.DispatcherPriority.Background);
				}
			});
		}
		/// <summary>
		/// Disconnects, waits, and stops the refresh timer. With notsignout true, the app-exit
		/// case, it also hides the tray icon, disposes the connection, lifts the internet block,
		/// turns split tunnelling off, closes the WFP engine and stops the tunnel service. Sign-out
		/// passes false, which keeps all of these for the next sign-in.
		/// </summary>
		public void Exit(bool notsignout = true)
		{
			// The wait below runs only when the connection was not already Disconnected.
			bool notdisconnected = false;
			if (connection != null)
            {
				if(connection.ConnectionState != ConnectionStates.Disconnected)
                {
					notdisconnected= true;
				}
                connection.Disconnect();

				// The wait blocks the calling thread, which for sign-out is the UI thread.
				DateTime starttime = DateTime.Now;

                // Waits in steps of 100 ms, for up to 50 s, until the connection reports
                // Disconnected. The Disconnecting that Disconnect raises doesn't end the wait.
                while (notdisconnected && connection.ConnectionState != ConnectionStates.Disconnected && DateTime.Now.CompareTo(starttime.AddMilliseconds(50000)) < 0)
                {
					Thread.Sleep(100);
                }

			}
			if (serverRefreshTimer != null)
			{
				serverRefreshTimer.Dispose();
				serverRefreshTimer = null;
			}
			if (notsignout)
			{
				//remove tray icon, close apps
				trayIcon.Visible = false;
				if (connection != null)
				{
					connection.Dispose();
				}
				WFPWrapper.UnblockInternet();
				WFPWrapper.SplitTunnelOff();
				WFPWrapper.CloseEngine();
				WFPWrapper.StopTunnelService();
			}
		}
		/// <summary>
		/// Returns true only when both the saved username and password are non-empty, after passing
		/// them to ApiManager.CheckLogin. The sign-in outcome arrives through the sign-in events,
		/// not this return value.
		/// </summary>
		private bool CheckLogin()
		{
			string Username = SettingsHelper.Username;
			string Password = SettingsHelper.Password;
			if (Username!=null && Username != "" && Password != null && Password != "")
			{
				DebugOutput("Begin automatic sign in");
				ApiManager.CheckLogin(Username, Password);
				return true;
			}
			return false;
		}
		/// <summary>
		/// The first call creates the window, wires its events and makes it the MainWindow; show
		/// matters only then. Later calls only update the buttons and reset the content. In both
		/// cases currentPage becomes the window.
		/// </summary>
		public void ShowWelcomeView(bool show = true, bool withbuttons = true)
		{
			if (welcomeWindow == null)
			{
				welcomeWindow = new WelcomeWindow();
				welcomeWindow.ButtonsDisplay(withbuttons);

				welcomeWindow.OnSignInClicked += () =>
				{
					ShowLoginView();
				};
				welcomeWindow.OnSignUpClicked += () =>
				{
					GoToSignUp();
				};

				welcomeWindow.OnShowAboutClicked += () =>
				{
					ShowAboutView();
				};

				// With PromptOnExit set, the first close is cancelled and a dialog opens, and
				// further closes are cancelled silently while it is open. Without the prompt,
				// MinimizeOnExit hides the window instead of closing it. Otherwise the close
				// proceeds with the balloon suppressed.
				welcomeWindow.OnWindowClosing += (CancelEventArgs e) =>
				{
					if (SettingsHelper.PromptOnExit)
					{
						if (canshowprompt)
						{
							canshowprompt = false;
							e.Cancel = true;

							// Ticking "do not ask again" turns the prompt off and stores the
							// chosen button as the permanent behaviour: minimise sets
							// MinimizeOnExit true, exit sets it false.
							CustomDialog cdialog = new CustomDialog(StaticStrings.APP_MINIMIZE_NOTICE, StaticStrings.APP_MINIMIZE_TITLE, StaticStrings.APP_MINIMIZE_MINIMIZE_BTN, StaticStrings.APP_MINIMIZE_EXIT_BTN, true, !SettingsHelper.PromptOnExit, StaticStrings.AUTO_CONNECT_DO_NOT_ASK_AGAIN, (ask) =>
							{
								SettingsHelper.PromptOnExit = !ask;
								if (ask)
								{
									SettingsHelper.MinimizeOnExit = true;
								}
								MinimizeApp();
							}, (ask) =>
							{
								SettingsHelper.PromptOnExit = !ask;
								if (ask)
								{
									SettingsHelper.MinimizeOnExit = false;
								}
								skipBalloon = true;
								trayIcon.Visible = false;
								Application.Current.Shutdown();
							}, (ask) =>
							{
								canshowprompt = true;
							}, true);
							cdialog.Show();
							cdialog.Topmost = true;
						}
						else
						{
							e.Cancel = true;
						}

					}
					else
					{
						if (SettingsHelper.MinimizeOnExit)
						{
							e.Cancel = true;
							MinimizeApp();
						}
						else
						{
							skipBalloon = true;
						}
					}

				};

				// Shows the balloon each time the window is hidden, unless an exit path set
				// skipBalloon.
				welcomeWindow.OnVisibilityChanged += () =>
				{
					if (!welcomeWindow.IsVisible)
					{
						// skipBalloon suppresses only the next hide and is then reset, so each exit
						// path sets it just before closing.
						if (!skipBalloon)
						{
							if (trayIcon != null)
								trayIcon.ShowBalloonTip(1500, "Calrivel", StaticStrings.MINIMIZED_TO_TRAY_BALLON, trayIcon.BalloonTipIcon);
						}
						skipBalloon = false;
					}
				};

				Application.Current.MainWindow = welcomeWindow;
				welcomeWindow.Content = welcomeWindow.contentGrid;
				if (show)
				{
					try
					{
						Application.Current.MainWindow.Show();
					}
					catch { } //prevent abort during init.
				}
			}
			else
			{
				welcomeWindow.ButtonsDisplay(withbuttons);
				Application.Current.MainWindow.Content = welcomeWindow.contentGrid;
			}
			currentPage = welcomeWindow;
		}
		/// <summary>
		/// Adds 12 to the welcome window's progress. Sign-in plus the first non-empty server list
		/// together add 24. The change is queued on the dispatcher, so any thread may call this.
		/// </summary>
		public void incrementLoader()
		{
			Application.Current.Dispatcher.Invoke(() =>
			{

				if (welcomeWindow != null)
					welcomeWindow.LoadPercentage += 12;

			}, System.Windows.Threading.DispatcherPriority.Background);
		}
		/// <summary>
		/// Built once and pre-filled with the saved credentials.
		/// </summary>
		public void ShowLoginView()
		{

			if (loginView == null)
			{
				LoginViewModel viewModel = new LoginViewModel();
				loginView = new LoginPage();
				currentPages.Add(loginView);
				loginView.DataContext = viewModel;
				loginView.OnSignUpClicked += () =>
				{
					GoToSignUp();
				};
				loginView.OnForgotPasswordClicked += () =>
				{
					// The forgot-password link opens the web sign-in page.
					GoToSignIn();
				};
				viewModel.Password = SettingsHelper.Password;
				viewModel.Email = SettingsHelper.Username;
				// WPF's PasswordBox.Password cannot be data-bound, so it is set directly.
				loginView.passwordTextBox.Password = SettingsHelper.Password;
			}

			welcomeWindow.Content = loginView;
			currentPage = loginView;
		}
		
		/// <summary>
		/// Built once around the shared connection. The debug key binding and the quick-launch
		/// subscription are added only at that point.
		/// </summary>
		public void ShowConnectView()
		{
			var currentConnectionState = SettingsHelper.ConnectionState;
			if (connectView == null)
			{
				connectView = new ConnectPage();
				currentPages.Add(connectView);
				ConnectPageViewModel connectViewModel = new ConnectPageViewModel(connection);

				connectView.DataContext = connectViewModel;
				SettingsHelper.OnQuickLaunchEnabledChanged += () =>
				{
					connectViewModel.OnPropertyChanged("QuickLaunchEnabled");
					connectViewModel.OnPropertyChanged("ButtonPosition");
				};

				// Ctrl+Shift with K, D and B toggles the debug view through ToggleDebug.
				welcomeWindow.ApplicationWindow.InputBindings.Add(new KeyBinding(new ToggleDebug(connectView.ShowDebug)
					, new MultiKeyGesture(new Key[] { Key.K, Key.D, Key.B }, ModifierKeys.Control | ModifierKeys.Shift)));					
				connectView.OnSettingsClicked += () =>
				{
					ShowSettingsView();
				};
				connectView.OnAccountClicked += () =>
				{
					ShowAccountView();
				};
				connectView.OnLocationClicked += () =>
				{
					ShowLocationView();
				};
			}
			welcomeWindow.Content = connectView;
			currentPage = connectView;
		}
		/// <summary>
		/// The main server list page. Its selection handler may prompt before switching servers,
		/// unlike the mini view's handler.
		/// </summary>
		public void ShowLocationView()
		{

			if (locationView == null)
			{
				locationView = new SelectLocationPage();
				currentPages.Add(locationView);
				var locationViewModel = new SelectLocationViewModel(locationView.locationsListing, locationView);
				locationView.DataContext = locationViewModel;

				locationView.OnBackClicked += () =>
                {
                    ShowConnectView();                    
				};
				locationView.OnSelectionChange += locationViewModel.SelectedServerChanged;

				locationView.OnOptionsClick += locationViewModel.OptionsClicked;
				Calrivel.Networking.DataFetch.ServersUpdated += locationViewModel.ReceiveServerUpdate;

				locationViewModel.OnServerListRefresh += () =>
				{
					Application.Current.Dispatcher.Invoke(() =>
					{
						((ConnectPageViewModel)connectView.DataContext).OnPropertyChanged("SelectedServer");
					}, System.Windows.Threading.DispatcherPriority.Background);

				};
				// A new server is handled in this order: the prompt, if enabled and connecting or
				// connected; else an automatic switch; else only selecting it and returning.
				// Choosing the current server again, or choosing during an automatic switch, only
				// updates the marks.
				locationViewModel.OnServerSelect += (Models.Server server) =>
				{
					if (connectView != null)
					{
						if (miniLocationPage != null)
						{
							miniLocationPage.DeselectAll();
						}
						if (locationView != null)
						{
							locationView.DeselectAll();
							locationView.MarkServersSelected(server.ID);
						}
						if (SettingsHelper.CurrentServer != server && !autoconnectinprogress)
						{
							if (SettingsHelper.PromptOnServerSelect && (connection.ConnectionState == ConnectionStates.Connecting || connection.ConnectionState == ConnectionStates.Connected))//only prompt if connection state is connecting or connected
							{
								// While a prompt is open, further selections do nothing.
								if (canshowconnectprompt)
								{
									canshowconnectprompt = false;
									string cprompt = "";
									if (connection.ConnectionState == ConnectionStates.Connecting)
									{
										cprompt = StaticStrings.AUTO_CONNECT_IS_CONNECTING_NOTICE;
									}
									else if (connection.ConnectionState == ConnectionStates.Connected)
									{
										cprompt = StaticStrings.AUTO_CONNECT_IS_CONNECTED_NOTICE;
									}
									// On connect, ticking the box turns PromptOnServerSelect off
									// and AutoConnectOnServerSelect on, then switches as in the
									// automatic path. On do-not-connect, ticking turns automatic
									// switching off, and the server is only selected.
									CustomDialog cdialog = new CustomDialog(cprompt, StaticStrings.AUTO_CONNECT_TITLE, StaticStrings.AUTO_CONNECT_CONNECT_BTN, StaticStrings.AUTO_CONNECT_DO_NOT_CONNECT_BTN, true, !SettingsHelper.PromptOnServerSelect, StaticStrings.AUTO_CONNECT_DO_NOT_ASK_AGAIN, (ask) =>
									{
										SettingsHelper.PromptOnServerSelect = !ask;
										if (ask)
										{
											SettingsHelper.AutoConnectOnServerSelect = true; //allow if requested
										}
										ShowConnectView();
										DebugOutput("Auto Connecting on server changed");
										((ConnectPageViewModel)connectView.DataContext).SelectedServer = server;
										if (connection.ConnectionState == ConnectionStates.Disconnected)
										{
											Task.Run(() =>
											{
												Application.Current.Dispatcher.Invoke(() =>
												{
													DebugOutput("Connecting to server with current state " + connection.ConnectionState.ToString());
													((ConnectPageViewModel)connectView.DataContext).ConnectPressed(true);
												}, System.Windows.Threading.DispatcherPriority.Background);
											});
										}
										else if (connection.ConnectionState != ConnectionStates.Error)
										{
											DebugOutput("Disconnect then connect");
											// In this path autoconnectinprogress is set on the
											// pool thread before the disconnect is queued. The
											// waiting flag is set on the UI thread.
											Task.Run(() =>
											{
												autoconnectinprogress = true;
												Application.Current.Dispatcher.Invoke(() =>
												{
													autoconnectwaitingfordisconnect = true;
													DebugOutput("Disconnecting before connect");
													((ConnectPageViewModel)connectView.DataContext).ConnectPressed(true);
												}, System.Windows.Threading.DispatcherPriority.Background);
												while (connection.ConnectionState != ConnectionStates.Disconnected)
												{
													Thread.Sleep(100);
												}
												while (connection.inConnect)
												{
													Thread.Sleep(100);
												}
												Application.Current.Dispatcher.Invoke(() =>
												{
													//re-enforce
													DebugOutput("Connecting to server with current state " + connection.ConnectionState.ToString());
													((ConnectPageViewModel)connectView.DataContext).ConnectPressed(true);
													autoconnectinprogress = false;
												}, System.Windows.Threading.DispatcherPriority.Background);
											});
										}
									}, (ask) =>
									{
										SettingsHelper.PromptOnServerSelect = !ask;
										if (ask)
										{
											SettingsHelper.AutoConnectOnServerSelect = false; //disallow if requested
										}
										((ConnectPageViewModel)connectView.DataContext).SelectedServer = server;
										ShowConnectView();
									}, (ask) =>
									{
										canshowconnectprompt = true;
									}, true);
									cdialog.Show();
									cdialog.Topmost = true;
								}
							}
							else if (SettingsHelper.AutoConnectOnServerSelect && !autoconnectinprogress)
							{
								((ConnectPageViewModel)connectView.DataContext).SelectedServer = server;
								ShowConnectView();
								DebugOutput("Auto Connecting on server changed");
								// Same sequence as in the mini view: a direct connect when
								// disconnected, disconnect-poll-reconnect for other states, and
								// nothing beyond selecting on Error.
								if (connection.ConnectionState == ConnectionStates.Disconnected)
								{
									Task.Run(() =>
									{
										Application.Current.Dispatcher.Invoke(() =>
										{
											DebugOutput("Connecting to server with current state " + connection.ConnectionState.ToString());
											((ConnectPageViewModel)connectView.DataContext).ConnectPressed(true);
										}, System.Windows.Threading.DispatcherPriority.Background);
									});
								}
								else if (connection.ConnectionState!= ConnectionStates.Error)
								{
									Task.Run(() =>
									{
										Application.Current.Dispatcher.Invoke(() =>
										{
											autoconnectinprogress = true;
											autoconnectwaitingfordisconnect = true;
											DebugOutput("Disconnecting before connect");
											((ConnectPageViewModel)connectView.DataContext).ConnectPressed(true);
										}, System.Windows.Threading.DispatcherPriority.Background);
										while (connection.ConnectionState != ConnectionStates.Disconnected)
										{
											Thread.Sleep(100);
										}
										while (connection.inConnect)
										{
											Thread.Sleep(100);
										}
										Application.Current.Dispatcher.Invoke(() =>
										{
											//re-enforce
											DebugOutput("Connecting to server with current state " + connection.ConnectionState.ToString());
											((ConnectPageViewModel)connectView.DataContext).ConnectPressed(true);
											autoconnectinprogress = false;
										}, System.Windows.Threading.DispatcherPriority.Background);
									});
								}
							}
							else
                            {
								((ConnectPageViewModel)connectView.DataContext).SelectedServer = server;
								ShowConnectView();
							}
						}
					}
					else
					{
						SettingsHelper.CurrentServer = server;
					}
				};

				
				// Saves the favourites and raises a change for every derived list, so all sections
				// redraw.
				locationView.OnFavoritesChange += () =>
				{
					SettingsHelper.SaveFavorites(locationViewModel.servers);
					locationViewModel.OnPropertyChanged("Servers");
					locationViewModel.OnPropertyChanged("FavoriteServers");
					locationViewModel.OnPropertyChanged("RecommendedServers");
					locationViewModel.OnPropertyChanged("RecentServers");
					locationViewModel.OnPropertyChanged("NoResults");
					locationViewModel.OnPropertyChanged("AllServers");
				};
				// The sections are created before the first updateSections, so the view model has
				// somewhere to put its data.
				locationView.InitializeSections();
				locationViewModel.updateSections();
			}
			welcomeWindow.Content = locationView;
			currentPage = locationView;
		}
		
		/// <summary>
		/// currentPage is not updated here, so alerts and the window position keep using the page
		/// recorded before. The general settings, tools and IP check views behave the same way.
		/// </summary>
		public void ShowSettingsView()
		{

			if (settingsView == null)
			{
				SettingsViewModel settingsViewModel = new SettingsViewModel();
				settingsView = new SettingsPage();
				currentPages.Add(settingsView);
				settingsView.DataContext = settingsViewModel;
				settingsView.OnSupportClicked += () =>
				{
					ShowSupportRequestView();
				};

				settingsView.OnBackClicked += () =>
				{
					ShowConnectView();
				};
				settingsView.OnConnectionClicked += () =>
				{
					ShowConnectionSettingsView();
				};

				settingsView.OnToolsClicked += () =>
				{
					ShowToolsView();
				};
				settingsView.OnGeneralSettingsClicked += () =>
				{
					ShowGeneralSettingsView();
				};

				settingsView.OnAboutClicked += () =>
				{
					ShowAboutView();
				};
			}
			welcomeWindow.Content = settingsView;

		}

		
		public void ShowGeneralSettingsView()
		{

			if (generalSettingsView == null)
			{
				GeneralSettingsViewModel generalSettingsViewModel = new GeneralSettingsViewModel();
				generalSettingsView = new GeneralSettingsPage();
				currentPages.Add(generalSettingsView);
				generalSettingsView.DataContext = generalSettingsViewModel;

				generalSettingsView.OnBackClicked += () =>
				{
					ShowSettingsView();
				};

				// Subscribed when the page is first created. When all three prompts are on again
				// the reset box is hidden, and the prompt bindings are always refreshed.
				SettingsHelper.OnPromptChanged += () =>
				{
					if(SettingsHelper.PromptOnExit && SettingsHelper.PromptOnServerSelect && SettingsHelper.PromptOnFailedAttempts)
                    {
						generalSettingsViewModel.promptsResetBox = false;
						generalSettingsViewModel.OnPropertyChanged("ShowPromptsResetBox");

					}
					generalSettingsViewModel.OnPropertyChanged("ShowPromptsResetButton");
					generalSettingsViewModel.OnPropertyChanged("PromptOnServerSelect");
					generalSettingsViewModel.OnPropertyChanged("PromptOnFailedAttempts");
					generalSettingsViewModel.OnPropertyChanged("PromptOnExit");
					generalSettingsViewModel.OnPropertyChanged("ShowPromptOnServerSelect");
					generalSettingsViewModel.OnPropertyChanged("ShowPromptOnFailedAttempts");
					generalSettingsViewModel.OnPropertyChanged("ShowPromptOnExit");
				};

				// Each click flips whether the reset box is shown.
				generalSettingsView.OnResetPromptsClicked += () =>
				{
					generalSettingsViewModel.promptsResetBox = !generalSettingsViewModel.promptsResetBox;					
					generalSettingsViewModel.OnPropertyChanged("ShowPromptsResetBox");
				};

            }
            welcomeWindow.Content = generalSettingsView;
        }

        public void ShowToolsView()
        {
            if (toolsView == null)
            {
                toolsView = new ToolsPage();
                currentPages.Add(toolsView);
                toolsView.OnBackClicked += () =>
                {
                    ShowSettingsView();
                };
				toolsView.OnIPCheckClicked += () =>
				{
					ShowIPCheckView();
				};
			}
            welcomeWindow.Content = toolsView;

        }
		/// <summary>
		/// The public IP is requested every time the page is shown, not only when it is created.
		/// </summary>
		public void ShowIPCheckView()
		{
				if (ipcheckView == null)
				{
					ipcheckView = new IPCheckPage();
					currentPages.Add(ipcheckView);
					IPCheckViewModel ipcheckViewModel = new IPCheckViewModel();
					ipcheckView.DataContext = ipcheckViewModel;

					ipcheckView.OnBackClicked += () =>
					{	
						ShowToolsView();
					};
					ipcheckView.OnHomeClicked += () =>
					{
						ShowConnectView();
					};

					SettingsHelper.OnDebugChanged += () =>
					{
						ipcheckViewModel.OnPropertyChanged("DebugMode");
					};
					SettingsHelper.OnSplitTunnelingChanged += () =>
					{
						ipcheckViewModel.OnPropertyChanged("SplitTunnelingWarning");
					};

				}
				((IPCheckViewModel)ipcheckView.DataContext).GetPublicIP();
				welcomeWindow.Content = ipcheckView;
        }
		/// <summary>
		/// Awaits the delay and then returns true; it never returns false.
		/// </summary>
		public async static Task<bool> Sleep(int waittime) { await Task.Delay(waittime); return true; }
		/// <summary>
		/// The page receives the connection state at creation. Later changes reach it through the
		/// state handler's enable and disable calls.
		/// </summary>
		public void ShowSplitTunnelingView()
        {
				if (splitTunnelingView == null)
				{
					splitTunnelingView = new SplitTunnelingPage(connection.ConnectionState);
					currentPages.Add(splitTunnelingView);
					SplitTunnelingViewModel splitTunnelingViewModel = new SplitTunnelingViewModel();
					splitTunnelingView.DataContext = splitTunnelingViewModel;

					splitTunnelingView.OnBackClicked += () =>
					{	
						ShowConnectionSettingsView();
					};

					splitTunnelingView.OnAddApplicationClicked += splitTunnelingViewModel.AddApplication;

					splitTunnelingView.OnRemoveApplicationClicked += splitTunnelingViewModel.RemoveApplication;
					// Toggling inversion, and saving below, reload the WFP configuration only
					// while connected with split tunnelling active. Otherwise the settings apply
					// at the next Connected.
					splitTunnelingViewModel.OnInvertedChanged += () =>
					{
						if (connection.ConnectionState == ConnectionStates.Connected)
						{
							if (issplittunnel)
							{
								WFPWrapper.ReloadConfig();
							}
						}

					};
					splitTunnelingView.OnSaveClicked += () =>
					{
	
						SettingsHelper.SaveSplitTunnelingSettings(splitTunnelingViewModel.Applications);
						if (connection.ConnectionState == ConnectionStates.Connected)
						{
							if (issplittunnel)
							{
								WFPWrapper.ReloadConfig();
							}
						}
					};
				}
				welcomeWindow.Content = splitTunnelingView;
				currentPage = splitTunnelingView;
		}
		public void ShowAboutView()
		{

			if (aboutView == null)
			{
				AboutViewModel aboutViewModel = new AboutViewModel();
				aboutView = new AboutPage();
				currentPages.Add(aboutView);
				aboutView.DataContext = aboutViewModel;
				aboutView.OnBackClicked += () =>
				{
					if (isUserSignedIn)
						ShowConnectView();
					else
						ShowWelcomeView();
				};

				// Shows nothing when UpdateCheck returns false. An empty version gives the failure
				// dialog, the same version gives up-to-date, and anything else offers the download
				// without a skip checkbox.
				aboutView.OnCheckUpdateClicked += () =>
				{
					Task.Run(() => {
						if (ApiManager.UpdateCheck())
						{
							string ver = SettingsHelper.latestversion;
							string releasenotes = SettingsHelper.releasenotes;
							Application.Current.Dispatcher.Invoke(() =>
							{
								if (ver == "")
								{
									CustomDialog cdialog = new CustomDialog(StaticStrings.UPDATE_CHECK_FAILED, StaticStrings.UPDATE_CHECK_TITLE, StaticStrings.STARTUP_OK, "", false, false, "", null, null, null);
									cdialog.Show();
									cdialog.Topmost = true;
								}
								else

								if (ver == App.GetVersionString())
								{
									CustomDialog cdialog = new CustomDialog(StaticStrings.UPTODATE_MESSAGE, StaticStrings.UPDATE_CHECK_TITLE, StaticStrings.STARTUP_OK, "", false, false, "", null, null, null);
									cdialog.Show();
									cdialog.Topmost = true;
								}
								else
								{
									CustomDialog cdialog = new CustomDialog(StaticStrings.NEW_UPDATE_AVAILABLE.Replace("[ver]",ver).Replace("{b}","\n"), StaticStrings.UPDATE_CHECK_TITLE, StaticStrings.UPDATE_BUTTON, StaticStrings.UPDATE_SKIP_BUTTON, false, false, "", (ask) =>
									{
										DownloadUpdate();
									}, null, null, true, releasenotes);
									cdialog.Show();
									cdialog.Topmost = true;
								}
							}, System.Windows.Threading.DispatcherPriority.Background);
						}
					});
				};
			}
			welcomeWindow.Content = aboutView;
			currentPage = aboutView;
		}
		public void ShowAccountView()
		{

			if (accountView == null)
			{
				AccountViewModel accountViewModel = new AccountViewModel();
				accountView = new AccountPage();
				currentPages.Add(accountView);
				accountView.DataContext = accountViewModel;
				accountView.OnBackClicked += () =>
				{
					ShowConnectView();
				};
				accountView.OnPasswordClicked += () =>
				{
					ShowChangePasswordView();
				};
				// Clears the signed-in flag and calls Exit(false), which disconnects and waits. It
				// then shows the welcome view and removes the tray entries, leaving the main
				// window open.
				accountView.OnSignOutClicked += () =>
				{
					if (SettingsHelper.AnalyticsActivated)
					{
						Analytics.TrackEvent("user_signout");
					}
					isUserSignedIn = false;
					Exit(false);
					ShowWelcomeView();
					removeConnectedTrayMenuEntries();
				};
			}
			welcomeWindow.Content = accountView;
			currentPage = accountView;
		}

		public void ShowChangePasswordView()
		{

			if (changePasswordView == null)
			{
				ChangePasswordViewModel changePasswordViewModel = new ChangePasswordViewModel();
				changePasswordView = new ChangePasswordPage();
				currentPages.Add(changePasswordView);
				changePasswordView.DataContext = changePasswordViewModel;
				changePasswordView.OnBackClicked += () =>
				{
					ShowAccountView();
				};
				// The view model does the saving and reports through its events. The success alert
				// returns to the account page.
				changePasswordView.OnSavePasswordClicked += changePasswordViewModel.SavePasswordClickedAsync;
				changePasswordViewModel.OnFailedPasswordSave += (message) =>
				{
					changePasswordView.ShowAlert(message);
				};
				changePasswordViewModel.OnPasswordSave += (message) =>
				{
					changePasswordView.ShowAlert(message, true, () => {
						ShowAccountView();
					}, null, "Ok", "Cancel", false);
				};
			}
			welcomeWindow.Content = changePasswordView;
			currentPage = changePasswordView;
		}

		public void ShowSupportRequestView()
		{

			if (supportRequestView == null)
			{
				SupportRequestViewModel supportRequestViewModel = new SupportRequestViewModel();
				supportRequestView = new SupportRequestPage();
				currentPages.Add(supportRequestView);
				supportRequestView.DataContext = supportRequestViewModel;
				supportRequestView.OnBackClicked += () =>
				{
					ShowSettingsView();
				};
				// Marks the submission as ongoing, then a pool task collects the attachments,
				// sends the request and shows the response. Both success and error reset the form,
				// and the alert buttons return to the connect view.
				supportRequestView.OnSubmitClicked += () =>
				{
					supportRequestViewModel.ReportSubmitOngoing = true;

					Task.Run(async () =>
					{
						try
						{
							List<string> attachments = new List<string>();
							if (supportRequestViewModel.AttachLog)
								attachments.Add(System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName) + "\\log");
							if (supportRequestViewModel.AttachedImage.Length > 0)
								attachments.Add(supportRequestViewModel.attachedImage);
							string[] attachment = new string[attachments.Count];
							int count = 0;
							foreach (string attached in attachments)
							{
								attachment[count++] = attached;
							}
							string response = await ApiManager.HelpScoutRequest(SettingsHelper.Email, SettingsHelper.Fullname, supportRequestViewModel.Body, supportRequestViewModel.Subject, attachment);

							if (SettingsHelper.AnalyticsActivated)
							{
								Analytics.TrackEvent("support_message", new Dictionary<string, string>
							{
								{ "status", "success" }
							});
							}


							Application.Current.Dispatcher.Invoke(() =>
							{
								supportRequestView.ShowAlert(response, false, () => {
									ShowConnectView();
								}, () => {
									ShowConnectView();
								}, "Ok", "", false, false);
								supportRequestViewModel.ReportSubmitOngoing = false;
								supportRequestViewModel.Body = "";
								supportRequestViewModel.Subject = "";
								supportRequestViewModel.AttachedImage = "";
							}, System.Windows.Threading.DispatcherPriority.Background);
						}
						catch (Exception e)
						{
							if (SettingsHelper.AnalyticsActivated)
							{
								Analytics.TrackEvent("support_message", new Dictionary<string, string>
							{
								{ "status", "error" },
								{ "cause", e.Message }
							});
							}
							Application.Current.Dispatcher.Invoke(() =>
							{
								supportRequestView.ShowAlert(StaticStrings.ERROR_DURING_TICKET_SUBMIT + " " + e.Message, false, () => {
									ShowConnectView();
								}, () => {
									ShowConnectView();
								});
								supportRequestViewModel.ReportSubmitOngoing = false;
								supportRequestViewModel.Body = "";
								supportRequestViewModel.Subject = "";
								supportRequestViewModel.AttachedImage = "";
							}, System.Windows.Threading.DispatcherPriority.Background);
						}
					});
				};

				supportRequestView.OnAttachImageClicked += (imagePath) =>
				{
					supportRequestViewModel.AttachedImage = imagePath;
				};
			}
			welcomeWindow.Content = supportRequestView;
			currentPage = supportRequestView;
		}

		public void ShowConnectionSettingsView()
		{
				if (connectionSettingsView == null)
				{
					ConnectionSettingsViewModel connectionSettingsViewModel = new ConnectionSettingsViewModel();
					connectionSettingsView = new ConnectionSettingsPage();
					currentPages.Add(connectionSettingsView);
					connectionSettingsView.DataContext = connectionSettingsViewModel;
					connectionSettingsView.OnSplitTunnelingClicked += () =>
					{
						ShowSplitTunnelingView();
					};
					connectionSettingsView.OnVPNProtocolsClicked += () =>
					{
						ShowConnectionProtocolView();
					};
					connectionSettingsView.OnBackClicked += () =>
					{
						ShowSettingsView();
					};
					connectionSettingsView.CheckForDriver();

				}
				welcomeWindow.Content = connectionSettingsView;
				currentPage = connectionSettingsView;
		}

		public void ShowConnectionProtocolView()
		{
				if (protocolPageView == null)
				{
					ProtocolPageViewModel protocolPageViewModel = new ProtocolPageViewModel();
					protocolPageView = new ProtocolPage();
					currentPages.Add(protocolPageView);
					protocolPageView.DataContext = protocolPageViewModel;
					protocolPageView.OnBackClicked += () =>
					{
						ShowConnectionSettingsView();
					};

					// The protocol change is applied to the live connection wrapper. The location
					// list is then refreshed, on the main page if it exists, else on the mini
					// page.
					protocolPageViewModel.OnProtocolChange += (protocol) =>
					{
						if (SettingsHelper.AnalyticsActivated)
						{
							Analytics.TrackEvent("vpn_protocol_selected", new Dictionary<string, string>
							{
								{ "protocol", protocol.ToString()+(protocol==Protocols.OpenVPN?" "+ SettingsHelper.Transport.ToString():"") }
							});

						}

						connection.CurrentProtocol = protocol;
						if (locationView!=null)
						{
							((SelectLocationViewModel)locationView.DataContext).ReceiveServerUpdate();
						}else if (miniLocationPage!=null)
						{
							((SelectLocationViewModel)miniLocationPage.DataContext).ReceiveServerUpdate();
						}

					};

				}
				welcomeWindow.Content = protocolPageView;
				currentPage = protocolPageView;
		}

		/// <summary>
		/// Opens the web sign-in page in the default browser through shell execute. The login
		/// page's forgot-password event uses it.
		/// </summary>
		public void GoToSignIn()
		{

			ProcessStartInfo sInfo = new ProcessStartInfo {  FileName = "https://portal.example/account/login/index", UseShellExecute = true};
			Process.Start(sInfo);
		}
		/// <summary>
		/// Opens the web sign-up page in the default browser. Both the welcome window and the login
		/// page use it.
		/// </summary>
		public void GoToSignUp()
		{

			ProcessStartInfo sInfo = new ProcessStartInfo { FileName = "https://portal.example/account/signup/trial", UseShellExecute = true };
			Process.Start(sInfo);
		}




	}
}
