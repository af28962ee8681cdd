/*
 * Binds the general settings page to SettingsHelper: startup, auto-connect, quick launch and
 * minimize toggles, the three prompt flags and the language picker. Most toggles store straight to
 * SettingsHelper and raise their own notice; the Show properties turn the prompt flags into
 * Visibility values. The language list loads lazily on the first read of Languages, with a
 * "Default" entry put in front, and CurrentLanguage maps the saved language code onto that list.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using Calrivel.Models;
using Calrivel.Resources;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Microsoft.Win32.TaskScheduler;
using Calrivel.Extensions;

namespace Calrivel.ViewModels
{
    class GeneralSettingsViewModel : INotify, INotifyPropertyChanged
    {
        /// <summary>
        /// Null until Languages is first read; after that the cached collection is returned.
        /// </summary>
        ObservableCollection<Language> languages;
        public StaticStrings AppStrings
        {
            get
            {
                return StaticStrings.GetInstance(this);
            }
        }
        public bool ConnectOnStartup
        {
            get
            {

                return SettingsHelper.ConnectOnStart;
            }
            set
            {
                SettingsHelper.ConnectOnStart = value;
                OnPropertyChanged("ConnectOnStartup");
            }
        }

        public string CurrentLanguage {

            get
            {
                // Returns the saved code only if the list has it, e.g. saved "fr" with a "fr"
                // entry gives "fr"; a code with no entry falls back to the first item, which after
                // lazy loading is the "00" Default entry.
                foreach (Language l in Languages)
                {
                    if (l.Code == SettingsHelper.CurrentLanguage)
                    {
                        return l.Code;
                    }
                }

                return Languages[0].Code;
            }

            set
            {
                // The chosen code goes to SettingsHelper.SetLanguage; the getter later reads it
                // back through SettingsHelper.CurrentLanguage.
                SettingsHelper.SetLanguage(value);
            }
        }

        public ObservableCollection<Language> Languages
        {
            get
            {
                if (languages == null)
                {
                    languages = SettingsHelper.GetLanguages();
                    // Index 0 holds this "Default" entry with code "00" and direction "ltr", which
                    // CurrentLanguage uses as its fallback.
                    languages.Insert(0, new Language("00", "Default", "ltr"));
                    // The CurrentLanguage notice is queued to a thread-pool task instead of being
                    // raised inside this getter; by then the cached list is set, so a re-read of
                    // CurrentLanguage finds it.
                    System.Threading.Tasks.Task.Run(() => { OnPropertyChanged("CurrentLanguage"); });
                }
                return languages;
            }
            set
            {
                AppCoordinator.DebugOutput("Called current Languages set");
                languages = value;
                OnPropertyChanged("Languages");
                // Replacing the list can change which entry matches, so CurrentLanguage is
                // announced too.
                OnPropertyChanged("CurrentLanguage");
            }
        }

        public bool AutoConnectOnServerSelect
        {
            get
            {

                return SettingsHelper.AutoConnectOnServerSelect;
            }
            set
            {
                SettingsHelper.AutoConnectOnServerSelect = value;
                OnPropertyChanged("AutoConnectOnServerSelect");
            }
        }

        public bool StartWithWindows
        {
            get
            {
                return SettingsHelper.StartWithWindows;
            }
            set
            {
                SettingsHelper.StartWithWindows = value;
                OnPropertyChanged("StartWithWindows");
            }
        }


        public bool QuickLaunchEnabled
        {
            get
            {
                return SettingsHelper.QuickLaunchEnabled;
            }
            set
            {
                SettingsHelper.QuickLaunchEnabled = value;
                OnPropertyChanged("QuickLaunchEnabled");
            }
        }

        /// <summary>
        /// Set directly as a field; ShowPromptsResetBox reads it on each get.
        /// </summary>
        public bool promptsResetBox = false;

        public System.Windows.Visibility ShowPromptsResetBox
        {
            get
            {
                if(promptsResetBox)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        public System.Windows.Visibility ShowPromptsResetButton
        {
            get
            {
                // Collapsed only while all three prompts are on; if any one is off, e.g.
                // PromptOnExit false, the reset button shows.
                if (SettingsHelper.PromptOnExit && SettingsHelper.PromptOnServerSelect && SettingsHelper.PromptOnFailedAttempts)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public System.Windows.Visibility ShowPromptOnExit
        {
            get
            {
                // Inverse of the flag: the item shows only while its prompt is turned off.
                if (SettingsHelper.PromptOnExit)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }
        public System.Windows.Visibility ShowPromptOnFailedAttempts
        {
            get
            {
                // Same inverse rule as ShowPromptOnExit, for the failed-attempts prompt.
                if (SettingsHelper.PromptOnFailedAttempts)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }
        public System.Windows.Visibility ShowPromptOnServerSelect
        {
            get
            {
                // Same inverse rule, for the server-select prompt.
                if (SettingsHelper.PromptOnServerSelect)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public bool PromptOnExit
        {
            get
            {
                return SettingsHelper.PromptOnExit;

            }
            set
            {
                SettingsHelper.PromptOnExit = value;
            }
        }

        public bool PromptOnFailedAttempts
        {
            get
            {
                return SettingsHelper.PromptOnFailedAttempts;

            }
            set
            {
                SettingsHelper.PromptOnFailedAttempts = value;
            }
        }
        public bool PromptOnServerSelect
        {
            get
            {
                return SettingsHelper.PromptOnServerSelect;

            }
            set
            {
                SettingsHelper.PromptOnServerSelect = value;
            }
        }

        public bool MinimizeOnExit
        {
            get
            {

                return SettingsHelper.MinimizeOnExit;
            }
            set
            {
                SettingsHelper.MinimizeOnExit = value;
                OnPropertyChanged("MinimizeOnExit");
            }
        }

        public GeneralSettingsViewModel()
        {


        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged([CallerMemberName]string property = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
    }
}
