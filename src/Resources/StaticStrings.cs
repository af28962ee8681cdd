/*
 * Serves the program's translated texts by key from one I18nStrings table shared by all readers.
 * The static properties and the indexer both go through Get, so code and XAML read the same table.
 * Pages and view-models register through GetInstance or AddCaller. When Reload swaps in the table
 * for a new language, it first retitles the three server sections given to SetSections, then
 * raises a change of AppStrings on each registered caller so their bindings read again.
 */
using System;
using System.Collections.Generic;
using Calrivel.CustomControls;
using Calrivel.Extensions;

namespace Calrivel.Resources
{
    /// <summary>
    /// The program's texts in the current language, read from the I18nStrings table. The pages and
    /// view-models that show them are remembered, and told to read them again when the language
    /// changes. XAML reads a text through the indexer, for example {Binding AppStrings[SERVERS_RECENT]}.
    /// </summary>
    public class StaticStrings
    {
        /// <summary>
        /// Every caller gets this one instance; it holds no state of its own, because the indexer
        /// reads the static table.
        /// </summary>
        private static readonly StaticStrings instance = new StaticStrings();
        /// <summary>
        /// Every access locks this list; callers stay registered for the life of the process, as
        /// nothing in the class removes them.
        /// </summary>
        private static readonly List<INotify> callers = new List<INotify>();
        /// <summary>
        /// Reload replaces the table whole and never edits it, so Get reads either the old table or
        /// the new one.
        /// </summary>
        private static I18nStrings table = new I18nStrings();
        /// <summary>
        /// Holds only the sections from the latest SetSections call, and is null until then, in
        /// which case Reload skips retitling.
        /// </summary>
        private static Action retitleSections;

        /// <summary>
        /// Lets XAML pass a key: for example, AppStrings[SERVERS_RECENT] gives
        /// Get("SERVERS_RECENT").
        /// </summary>
        public string this[string key] => Get(key);

        public static StaticStrings GetInstance(INotify caller)
        {
            // Registering here is what lets the caller hear later language changes; calling again
            // for the same caller adds nothing.
            AddCaller(caller);
            return instance;
        }

        public static void AddCaller(INotify caller)
        {
            lock (callers)
            {
                // Contains uses the caller's equality, so each caller appears once and gets one
                // notification per Reload.
                if (!callers.Contains(caller))
                    callers.Add(caller);
            }
        }

        public static void SetSections(LocationsSection favorites, LocationsSection recent, LocationsSection recommended)
        {
            // The closure reads the titles when Reload runs rather than now, so SetSections alone
            // leaves the current titles in place.
            retitleSections = () =>
            {
                favorites.Title = SERVERS_FAVORITES;
                recent.Title = SERVERS_RECENT;
                recommended.Title = SERVERS_RECOMMENDED;
            };
        }

        /// <summary>
        /// Loads the table again for Strings.Culture and tells every caller.
        /// </summary>
        internal static void Reload()
        {
            // The table is swapped before retitling and notifying, so both read the new language.
            table = new I18nStrings();
            retitleSections?.Invoke();
            INotify[] notified;
            lock (callers)
            {
                // The copy taken under the lock lets the notifications run unlocked; a caller
                // added during the loop is told on the next Reload.
                notified = callers.ToArray();
            }
            foreach (INotify caller in notified)
            {
                // Only the name AppStrings is raised, so a caller's bindings refresh only if the
                // caller exposes this instance under that name.
                caller.OnPropertyChanged("AppStrings");
            }
        }

        /// <summary>
        /// GetValue returns an object, which is cast here to string.
        /// </summary>
        private static string Get(string key) => (string)table.GetValue(key);

        /// <summary>
        /// Each key is the property's own name through nameof, so renaming a property changes the
        /// key it looks up.
        /// </summary>
        public static string ABOUT_TEXT => Get(nameof(ABOUT_TEXT));
        public static string APP_MINIMIZE_EXIT_BTN => Get(nameof(APP_MINIMIZE_EXIT_BTN));
        public static string APP_MINIMIZE_MINIMIZE_BTN => Get(nameof(APP_MINIMIZE_MINIMIZE_BTN));
        public static string APP_MINIMIZE_NOTICE => Get(nameof(APP_MINIMIZE_NOTICE));
        public static string APP_MINIMIZE_TITLE => Get(nameof(APP_MINIMIZE_TITLE));
        public static string AUTO_CONNECT_CONNECT_BTN => Get(nameof(AUTO_CONNECT_CONNECT_BTN));
        public static string AUTO_CONNECT_DO_NOT_ASK_AGAIN => Get(nameof(AUTO_CONNECT_DO_NOT_ASK_AGAIN));
        public static string AUTO_CONNECT_DO_NOT_CONNECT_BTN => Get(nameof(AUTO_CONNECT_DO_NOT_CONNECT_BTN));
        public static string AUTO_CONNECT_IS_CONNECTED_NOTICE => Get(nameof(AUTO_CONNECT_IS_CONNECTED_NOTICE));
        public static string AUTO_CONNECT_IS_CONNECTING_NOTICE => Get(nameof(AUTO_CONNECT_IS_CONNECTING_NOTICE));
        public static string AUTO_CONNECT_TITLE => Get(nameof(AUTO_CONNECT_TITLE));
        public static string CANNOT_CHANGE_WHILE_CONNECTED => Get(nameof(CANNOT_CHANGE_WHILE_CONNECTED));
        public static string CANNOT_CONNECT_TO_API => Get(nameof(CANNOT_CONNECT_TO_API));
        public static string CONNECTION_FAILED_RETRY_NOT_APPLICABLE => Get(nameof(CONNECTION_FAILED_RETRY_NOT_APPLICABLE));
        public static string CONNECTION_RETRY_FAILED_MESSAGE => Get(nameof(CONNECTION_RETRY_FAILED_MESSAGE));
        public static string CONNECTION_RETRY_TRY_COUNT => Get(nameof(CONNECTION_RETRY_TRY_COUNT));
        public static string CONNECTION_RETRY_WAIT_MESSAGE => Get(nameof(CONNECTION_RETRY_WAIT_MESSAGE));
        public static string CONNETION_FAILED_DO_NOT_SHOW_AGAIN => Get(nameof(CONNETION_FAILED_DO_NOT_SHOW_AGAIN));
        public static string CURRENT_APPLICATION_VERSION => Get(nameof(CURRENT_APPLICATION_VERSION));
        public static string DRIVER_NOT_INSTALLED => Get(nameof(DRIVER_NOT_INSTALLED));
        public static string ERROR_DURING_TICKET_SUBMIT => Get(nameof(ERROR_DURING_TICKET_SUBMIT));
        public static string IP_CHECK_FAILED => Get(nameof(IP_CHECK_FAILED));
        public static string KILL_SWITCH_NOTICE => Get(nameof(KILL_SWITCH_NOTICE));
        public static string MINIMIZED_TO_TRAY_BALLON => Get(nameof(MINIMIZED_TO_TRAY_BALLON));
        public static string NEW_UPDATE_AVAILABLE => Get(nameof(NEW_UPDATE_AVAILABLE));
        public static string NEW_UPDATE_AVAILABLE2 => Get(nameof(NEW_UPDATE_AVAILABLE2));
        public static string NEW_UPDATE_MESSAGE2 => Get(nameof(NEW_UPDATE_MESSAGE2));
        public static string PASSWORD_SAVE_FAILED => Get(nameof(PASSWORD_SAVE_FAILED));
        public static string PASSWORD_SAVE_SUCCESS => Get(nameof(PASSWORD_SAVE_SUCCESS));
        public static string PING_TIME => Get(nameof(PING_TIME));
        /// <summary>
        /// The SetSections closure assigns these three texts to the section titles on each Reload.
        /// </summary>
        public static string SERVERS_FAVORITES => Get(nameof(SERVERS_FAVORITES));
        public static string SERVERS_RECENT => Get(nameof(SERVERS_RECENT));
        public static string SERVERS_RECOMMENDED => Get(nameof(SERVERS_RECOMMENDED));
        public static string SERVER_LIST_FETCH_FAILED => Get(nameof(SERVER_LIST_FETCH_FAILED));
        public static string STARTUP_CANCEL => Get(nameof(STARTUP_CANCEL));
        public static string STARTUP_NO_SERVICE => Get(nameof(STARTUP_NO_SERVICE));
        public static string STARTUP_OK => Get(nameof(STARTUP_OK));
        public static string STARTUP_OPEN_WEBSITE => Get(nameof(STARTUP_OPEN_WEBSITE));
        public static string STARTUP_UNDETERMINED_ERROR => Get(nameof(STARTUP_UNDETERMINED_ERROR));
        public static string START_CONTACT_SUPPORT => Get(nameof(START_CONTACT_SUPPORT));
        public static string STATUS_CONNECTED => Get(nameof(STATUS_CONNECTED));
        public static string STATUS_DISCONNECTED => Get(nameof(STATUS_DISCONNECTED));
        public static string TAP_ADPATER_NOT_INSTALLED => Get(nameof(TAP_ADPATER_NOT_INSTALLED));
        public static string TRAY_MENU_CANCEL_CONNECTION => Get(nameof(TRAY_MENU_CANCEL_CONNECTION));
        public static string TRAY_MENU_CONNECT => Get(nameof(TRAY_MENU_CONNECT));
        public static string TRAY_MENU_DISCONNECT => Get(nameof(TRAY_MENU_DISCONNECT));
        public static string TRAY_MENU_EXIT => Get(nameof(TRAY_MENU_EXIT));
        public static string TRAY_MENU_MAXIMIZE => Get(nameof(TRAY_MENU_MAXIMIZE));
        public static string TRAY_MENU_MINIMIZE => Get(nameof(TRAY_MENU_MINIMIZE));
        public static string TRAY_MENU_SETTINGS => Get(nameof(TRAY_MENU_SETTINGS));
        public static string UPDATE_BUTTON => Get(nameof(UPDATE_BUTTON));
        public static string UPDATE_CHECK_FAILED => Get(nameof(UPDATE_CHECK_FAILED));
        public static string UPDATE_CHECK_TITLE => Get(nameof(UPDATE_CHECK_TITLE));
        public static string UPDATE_DOWNLOAD_FAILED => Get(nameof(UPDATE_DOWNLOAD_FAILED));
        public static string UPDATE_DOWNLOAD_TITLE => Get(nameof(UPDATE_DOWNLOAD_TITLE));
        public static string UPDATE_INSTALL_BUTTON => Get(nameof(UPDATE_INSTALL_BUTTON));
        public static string UPDATE_INSTALL_CANCEL => Get(nameof(UPDATE_INSTALL_CANCEL));
        public static string UPDATE_INSTALL_TITLE => Get(nameof(UPDATE_INSTALL_TITLE));
        public static string UPDATE_SKIP_BUTTON => Get(nameof(UPDATE_SKIP_BUTTON));
        public static string UPDATE_SKIP_CHECKBOXMESSAGE => Get(nameof(UPDATE_SKIP_CHECKBOXMESSAGE));
        public static string UPTODATE_MESSAGE => Get(nameof(UPTODATE_MESSAGE));
    }
}
