/*
 * Describes an application by its name, executable path and WPF icon, with an Active flag.
 */
using Microsoft.Win32;
using System.Drawing;
using System.IO;
using System.Windows.Media.Imaging;

namespace Calrivel.Models
{
    public class TunnelApplication
    {
        /// <summary>
        /// Active defaults to true when the caller omits it.
        /// </summary>
        public TunnelApplication(string name, string path, BitmapImage icon, bool active = true)
        {
            Name = name;
            Path = path;
            Icon = icon;
            Active = active;
        }

        public string Name { set; get; }
        public string Path { set; get; }
        public bool Active { get; set; }
        public BitmapImage Icon { set; get; }
    }
}
