/*
 * Keeps an editable list of programs for split tunnelling. The list is seeded once from
 * SettingsHelper in the constructor, and each program's icon is loaded as it enters the list. The
 * two switches read and write SettingsHelper directly on every get and set, while adding and
 * removing programs changes only the Applications collection. Programs arrive through a
 * multi-select file dialog, and each chosen path goes through the string overload of
 * AddApplication, which drops paths already listed. They leave through RemoveApplication with the
 * view's current selection.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Calrivel.Extensions;
using Calrivel.Models;
using Calrivel.Resources;
using Microsoft.Win32;

namespace Calrivel.ViewModels
{
    /// <summary>
    /// The applications whose traffic bypasses the tunnel, as SettingsHelper loaded them; the
    /// page's save button stores them.
    /// </summary>
    class SplitTunnelingViewModel : INotify, INotifyPropertyChanged
    {
        public event Action OnInvertedChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<TunnelApplication> Applications { get; } = new ObservableCollection<TunnelApplication>();

        public SplitTunnelingViewModel()
        {
            foreach (TunnelApplication application in SettingsHelper.SplitTunnelingApplications)
            {
                Applications.Add(application);
                SetIcon(application);
            }
        }

        public StaticStrings AppStrings => StaticStrings.GetInstance(this);

        public void OnPropertyChanged([CallerMemberName] string property = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }

        public bool SplitTunnelingEnabled
        {
            get => SettingsHelper.SplitTunnelingEnabled;
            set
            {
                SettingsHelper.SplitTunnelingEnabled = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// When set, the listed applications are the only ones that use the tunnel.
        /// </summary>
        public bool Inverted
        {
            get => SettingsHelper.SplitTunnelingInverted;
            set
            {
                SettingsHelper.SplitTunnelingInverted = value;
                OnPropertyChanged();
                // This fires after the setting is written, so a handler that reads Inverted gets
                // the new value. It fires on every set, even one that repeats the current value.
                OnInvertedChanged?.Invoke();
            }
        }

        public void AddApplication(Page page)
        {
            OpenFileDialog dialog = new OpenFileDialog() { Filter = "Programs (*.exe)|*.exe", Multiselect = true };
            if (dialog.ShowDialog() == true)
            {
                foreach (string path in dialog.FileNames)
                    AddApplication(path);
            }
        }

        /// <summary>
        /// Adds a program once, named after its file.
        /// </summary>
        public void AddApplication(string path)
        {
            // Paths are compared with ==, an exact and case-sensitive match. Choosing
            // C:\Apps\a.exe twice lists it once, but c:\apps\a.exe counts as a different entry.
            // For a new path, the name shown is the file name without its extension, so
            // C:\Apps\a.exe appears as a.
            if (Applications.Any(a => a.Path == path))
                return;
            TunnelApplication application = new TunnelApplication(Path.GetFileNameWithoutExtension(path), path, null);
            Applications.Add(application);
            SetIcon(application);
        }

        public void RemoveApplication(IList selectedItems)
        {
            // ToList copies the selection first, because removing a selected item from the bound
            // collection can also change selectedItems while it is being enumerated. Cast throws
            // if any selected item is not a TunnelApplication.
            foreach (TunnelApplication application in selectedItems.Cast<TunnelApplication>().ToList())
                Applications.Remove(application);
        }

        /// <summary>
        /// The program's own icon, where Windows can give one.
        /// </summary>
        private static void SetIcon(TunnelApplication application)
        {
            try
            {
                using (Icon icon = Icon.ExtractAssociatedIcon(application.Path))
                using (MemoryStream stream = new MemoryStream())
                {
                    icon.ToBitmap().Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad makes EndInit read the stream's data at once, so the image stays
                    // usable after the using block disposes the stream.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                    application.Icon = image;
                }
            }
            catch (Exception e)
            {
                // Any failure, such as a missing file, leaves Icon unset and only logs the path
                // and message. One bad entry therefore never stops the list from loading.
                AppCoordinator.DebugOutput("Icon of " + application.Path + ": " + e.Message);
            }
        }
    }
}
