/*
 * Holds the program's state as static members of two kinds. Properties backed by
 * Properties.Settings write through Store, which saves at once and reports whether the value
 * changed, so their change events fire only on a real change. Session values, such as the VPN
 * credentials, plan, OpenVPN configs and connection state, are plain statics that are lost on
 * exit. Recent and favorite servers are kept as comma-separated ids and split tunneling as JSON,
 * and a language switch sets Strings.Culture before telling StaticStrings to reload.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using Calrivel.Models;
using Calrivel.Properties;
using Calrivel.Resources;
using Calrivel.VPN;
using Newtonsoft.Json.Linq;
using TaskScheduler = Microsoft.Win32.TaskScheduler;

namespace Calrivel
{
    /// <summary>
    /// The program's state. What the user chooses is kept in Properties.Settings and saved at once,
    /// so it survives a restart; what a session learns (the account's VPN credentials, the OpenVPN
    /// configs, the connection state) lives only as long as the process.
    /// </summary>
    static class SettingsHelper
    {
        /// <summary>
        /// Each of these events is raised after the new value is stored, and only when it differs
        /// from the old one.
        /// </summary>
        public static event Action OnQuickLaunchEnabledChanged;
        public static event Action OnPromptChanged;
        public static event Action OnDebugChanged;
        public static event Action OnSplitTunnelingChanged;
        public static event Action<string> OnUsernameChange;
        public static event Action<string> OnPlanChange;

        public static class PageDirection
        {
            public const FlowDirection RTL = FlowDirection.RightToLeft;
        }

        /// <summary>
        /// Stores a setting and saves it. Returns whether the value changed.
        /// </summary>
        private static bool Store(string name, object value)
        {
            // Static Equals handles nulls and compares boxed values, so an unchanged boolean or
            // enum gives false; the value is still written and saved either way.
            bool changed = !Equals(Settings.Default[name], value);
            Settings.Default[name] = value;
            Settings.Default.Save();
            return changed;
        }

        private static IEnumerable<long> Ids(string list)
        {
            // Splits a comma-separated id list and drops empty parts: "3,,7" gives 3 and 7.
            // Parsing is lazy, so a part that is not a number throws only when the sequence is
            // read.
            return list.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(long.Parse);
        }

        #region Account
        public static string Username
        {
            get => Settings.Default.Username;
            set
            {
                if (Store(nameof(Username), value))
                    OnUsernameChange?.Invoke(value);
            }
        }

        public static string Password
        {
            get => Settings.Default.Password;
            set => Store(nameof(Password), value);
        }

        public static Token Token
        {
            get => Settings.Default.Token;
            set => Store(nameof(Token), value);
        }

        /// <summary>
        /// The VPN credentials of the account's active service.
        /// </summary>
        public static string authUsername { get; set; }
        public static string authPassword { get; set; }
        public static string Email { get; set; }
        public static string Fullname { get; set; }

        private static string plan;
        public static string Plan
        {
            get => plan;
            set
            {
                // Plan lives only in memory; the change test also covers null, so setting null
                // twice raises nothing.
                bool changed = plan != value;
                plan = value;
                if (changed)
                    OnPlanChange?.Invoke(value);
            }
        }
        #endregion

        #region Servers
        public static List<Serverinfo> ServersList
        {
            // A missing list reads as a new empty one; only the setter saves, by wrapping the list
            // in a new Servers object.
            get => Settings.Default.Servers?.success ?? new List<Serverinfo>();
            set => Store("Servers", new Servers() { success = value });
        }

        private static Server currentServer;

        /// <summary>
        /// Until one is chosen, the server saved last time, else the list's default, else its first.
        /// Choosing another server drops the OpenVPN configs fetched for the one before.
        /// </summary>
        public static Server CurrentServer
        {
            get
            {
                if (currentServer == null)
                {
                    // For example: if saved id 12 is not in the list, the first server with
                    // app_default 1 is taken, else the first server of all. An empty list leaves
                    // currentServer null, so the next read tries again.
                    Serverinfo s = ServersList.FirstOrDefault(x => x.id == Settings.Default.CurrentServerID)
                        ?? ServersList.FirstOrDefault(x => x.app_default == 1)
                        ?? ServersList.FirstOrDefault();
                    if (s != null)
                        currentServer = new Server(s.id, s.name, s.ip_address, s.country, isFavorite(s.id), s.recommended, s.hostname, s.server_status, s.protocols, s.server_load, s.server_load_auto, s.load_range, s.openvpn_port_tcp, s.openvpn_port_udp, s.tags, s.available, s.app_default);
                }
                return currentServer;
            }
            set
            {
                // value must not be null. A different server sets -1, marking the cached OpenVPN
                // configs as loaded for no server; choosing the same server keeps them.
                if (value.ID != OpenVpnServerID)
                    OpenVpnServerID = -1;
                currentServer = value;
                // The id is saved so that the getter picks this server again after a restart.
                Store("CurrentServerID", value.ID);
            }
        }

        /// <summary>
        /// Parsed afresh from the stored string on every read.
        /// </summary>
        public static IEnumerable<long> RecentServers => Ids(Settings.Default.RecentServers);

        /// <summary>
        /// Keeps the five servers connected to last, the newest first.
        /// </summary>
        public static void AddRecentServer(long serverId)
        {
            // For example, with 5,3,9,2,8 stored, id 9 gives 9,5,3,2,8 and id 7 gives 7,5,3,9,2,
            // dropping the oldest. Removing the id first keeps it from appearing twice.
            List<long> recent = RecentServers.Where(id => id != serverId).Take(4).ToList();
            recent.Insert(0, serverId);
            Store("RecentServers", string.Join(",", recent));
        }

        private static HashSet<long> favorites = new HashSet<long>();

        public static void LoadFavorites()
        {
            // Replaces the set with the saved ids; until this runs, isFavorite is false for every
            // server.
            favorites = new HashSet<long>(Ids(Settings.Default.FavoriteServers));
        }

        public static bool isFavorite(long serverId)
        {
            return favorites.Contains(serverId);
        }

        public static void SaveFavorites(ObservableCollection<Country> countries)
        {
            // Rebuilt from the IsFavourite flags of all servers in the given countries, so a
            // favorite not among them is dropped from both memory and settings.
            favorites = new HashSet<long>(countries.SelectMany(c => c.Servers).Where(s => s.IsFavourite).Select(s => s.ID));
            Store("FavoriteServers", string.Join(",", favorites));
        }
        #endregion

        #region Connection
        public static Protocols Protocol
        {
            get => Settings.Default.Protocol;
            set => Store(nameof(Protocol), value);
        }

        public static Transports Transport
        {
            get => Settings.Default.Transport;
            set => Store(nameof(Transport), value);
        }

        /// <summary>
        /// Session-only: this and the values below, down to OpenVpnConfigUDP, are not saved.
        /// </summary>
        public static ConnectionStates ConnectionState { get; set; }
        public static long timetoconnect { get; set; }

        /// <summary>
        /// The OpenVPN configs as ApiManager.GetOpenVPNConfigs leaves them; -1 means none loaded.
        /// </summary>
        public static long OpenVpnServerID { get; set; } = -1;
        public static bool FetchingConfig { get; set; }
        public static bool ConfigFetchError { get; set; }
        public static string OpenVpnConfigTCP { get; set; }
        public static string OpenVpnConfigUDP { get; set; }

        public static bool EnableOpenVPN
        {
            get => Settings.Default.EnableOpenVPN;
            set => Store(nameof(EnableOpenVPN), value);
        }

        public static bool KillSwitch
        {
            get => Settings.Default.KillSwitch;
            set => Store(nameof(KillSwitch), value);
        }

        public static bool BulletShield
        {
            get => Settings.Default.BulletShield;
            set => Store(nameof(BulletShield), value);
        }

        public static bool SplitTunnelingEnabled
        {
            get => Settings.Default.SplitTunnelingEnabled;
            set
            {
                if (Store(nameof(SplitTunnelingEnabled), value))
                    OnSplitTunnelingChanged?.Invoke();
            }
        }

        public static bool SplitTunnelingInverted
        {
            get => Settings.Default.SplitTunnelingInverted;
            set => Store(nameof(SplitTunnelingInverted), value);
        }

        /// <summary>
        /// The applications that bypass the tunnel, as LoadSplitTunnelingSettings read them.
        /// </summary>
        public static List<TunnelApplication> SplitTunnelingApplications { get; private set; } = new List<TunnelApplication>();

        public static void LoadSplitTunnelingSettings()
        {
            // Reads a JSON array of objects with Name, Path and Active, and malformed JSON makes
            // JArray.Parse throw. The third constructor argument is null for every application
            // read here.
            SplitTunnelingApplications = JArray.Parse(Settings.Default.SplitTunnelingApps)
                .Select(a => new TunnelApplication((string)a["Name"], (string)a["Path"], null, (bool)a["Active"])).ToList();
        }

        public static void SaveSplitTunnelingSettings(IEnumerable<TunnelApplication> applications)
        {
            SplitTunnelingApplications = applications.ToList();
            // Saves the same three fields that LoadSplitTunnelingSettings reads back, so the two
            // methods must change together.
            Store("SplitTunnelingApps", new JArray(applications.Select(a => new JObject() { ["Name"] = a.Name, ["Path"] = a.Path, ["Active"] = a.Active })).ToString());
        }
        #endregion

        #region General
        public static bool ConnectOnStart
        {
            get => Settings.Default.ConnectOnStart;
            set => Store(nameof(ConnectOnStart), value);
        }

        public static bool AutoConnectOnServerSelect
        {
            get => Settings.Default.AutoConnectOnServerSelect;
            set => Store(nameof(AutoConnectOnServerSelect), value);
        }

        public static bool MinimizeOnExit
        {
            get => Settings.Default.MinimizeOnExit;
            set => Store(nameof(MinimizeOnExit), value);
        }

        public static bool PromptOnExit
        {
            get => Settings.Default.PromptOnExit;
            set
            {
                if (Store(nameof(PromptOnExit), value))
                    OnPromptChanged?.Invoke();
            }
        }

        public static bool PromptOnFailedAttempts
        {
            get => Settings.Default.PromptOnFailedAttempts;
            set
            {
                if (Store(nameof(PromptOnFailedAttempts), value))
                    OnPromptChanged?.Invoke();
            }
        }

        public static bool PromptOnServerSelect
        {
            get => Settings.Default.PromptOnServerSelect;
            set
            {
                if (Store(nameof(PromptOnServerSelect), value))
                    OnPromptChanged?.Invoke();
            }
        }

        public static bool QuickLaunchEnabled
        {
            get => Settings.Default.QuickLaunchEnabled;
            set
            {
                if (Store(nameof(QuickLaunchEnabled), value))
                    OnQuickLaunchEnabledChanged?.Invoke();
            }
        }

        public static string App1 { get => Settings.Default.App1; set => Store(nameof(App1), value); }
        public static string App2 { get => Settings.Default.App2; set => Store(nameof(App2), value); }
        public static string App3 { get => Settings.Default.App3; set => Store(nameof(App3), value); }
        public static string App4 { get => Settings.Default.App4; set => Store(nameof(App4), value); }
        public static string App5 { get => Settings.Default.App5; set => Store(nameof(App5), value); }

        /// <summary>
        /// Registers a task that starts the program, elevated, when the user signs in to Windows,
        /// or removes it.
        /// </summary>
        public static bool StartWithWindows
        {
            get => Settings.Default.StartWithWindows;
            set
            {
                // The service is disposed once the task has been added or removed.
                using (TaskScheduler.TaskService service = new TaskScheduler.TaskService())
                {
                    if (value)
                    {
                        TaskScheduler.TaskDefinition task = service.NewTask();
                        // The trigger fires only when the current user signs in, given as domain
                        // and user name.
                        task.Triggers.Add(new TaskScheduler.LogonTrigger() { UserId = Environment.UserDomainName + "\\" + Environment.UserName });
                        // Points the task at the path the running program has at the time this is
                        // set.
                        task.Actions.Add(new TaskScheduler.ExecAction(Process.GetCurrentProcess().MainModule.FileName));
                        // The highest run level is what makes the program start elevated.
                        task.Principal.RunLevel = TaskScheduler.TaskRunLevel.Highest;
                        service.RootFolder.RegisterTaskDefinition("Calrivel", task);
                    }
                    else
                    {
                        // The false argument means that removing a task that does not exist does
                        // not throw.
                        service.RootFolder.DeleteTask("Calrivel", false);
                    }
                }
                // Saved only after the scheduler call returns; if that call throws, the stored
                // setting keeps its old value.
                Store(nameof(StartWithWindows), value);
            }
        }

        public static bool AnalyticsActivated => Settings.Default.AnalyticsActivated;

        private static bool debugMode;
        public static bool DebugMode
        {
            get => debugMode;
            set
            {
                // Debug mode is session-only and raises OnDebugChanged only on a real change.
                bool changed = debugMode != value;
                debugMode = value;
                if (changed)
                    OnDebugChanged?.Invoke();
            }
        }

        public static string UpdateSkip
        {
            get => Settings.Default.UpdateSkip;
            set => Store(nameof(UpdateSkip), value);
        }

        /// <summary>
        /// The newest version and its notes, as ApiManager.UpdateCheck read them.
        /// </summary>
        public static string latestversion { get; set; }
        public static string releasenotes { get; set; }
        #endregion

        #region Language
        /// <summary>
        /// A language code, or "00" for the language of Windows.
        /// </summary>
        public static string CurrentLanguage => Settings.Default.CurrentLanguage;

        private static string appliedLanguage;

        /// <summary>
        /// Switches the texts to a language and tells the pages that show them.
        /// </summary>
        public static void SetLanguage(string code)
        {
            // appliedLanguage starts null, so the first call always applies; repeating the code
            // already applied returns here without a reload.
            if (code == appliedLanguage)
                return;
            appliedLanguage = code;
            Store(nameof(CurrentLanguage), code);
            // "00" clears the culture so the resources follow the Windows UI culture. The culture
            // is set before Reload so that the new table reads it.
            Strings.Culture = code == "00" ? null : new CultureInfo(code);
            StaticStrings.Reload();
        }

        /// <summary>
        /// For example, with Strings.Culture set to ar the pages run right to left; when it is
        /// null, the Windows UI culture decides.
        /// </summary>
        public static FlowDirection Pagedirection => (Strings.Culture ?? CultureInfo.CurrentUICulture).TextInfo.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        /// <summary>
        /// English, whose texts are built in, and each language whose texts ship beside the
        /// program.
        /// </summary>
        public static ObservableCollection<Language> GetLanguages()
        {
            ObservableCollection<Language> languages = new ObservableCollection<Language>() { new Language("en", "English", "ltr") };
            // Each subfolder of the program folder that holds Calrivel.resources.dll counts as a
            // language named by the folder; a folder name that is not a culture name makes
            // CultureInfo throw.
            foreach (string folder in Directory.GetDirectories(AppDomain.CurrentDomain.BaseDirectory))
            {
                if (File.Exists(Path.Combine(folder, "Calrivel.resources.dll")))
                {
                    CultureInfo culture = new CultureInfo(Path.GetFileName(folder));
                    // Lists the culture under its own name for itself, with its direction marked
                    // as rtl or ltr.
                    languages.Add(new Language(culture.Name, culture.NativeName, culture.TextInfo.IsRightToLeft ? "rtl" : "ltr"));
                }
            }
            return languages;
        }
        #endregion
    }
}
