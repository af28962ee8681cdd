/*
 * Holds the text and on/off value of a settings switch as dependency properties for its markup to
 * bind. Title, Description and State bind two-way by default, so a binding to any of them pushes
 * changes made in the control back to its source without an explicit Mode. Hint uses plain
 * metadata and does not bind two-way by default.
 */
using System.Windows;
using System.Windows.Controls;

namespace Calrivel.CustomControls
{
    /// <summary>
    /// Interaction logic for SettingSwitch.xaml
    /// </summary>
    public partial class SettingSwitch : UserControl
    {
        /// <summary>
        /// Title and Description default to an empty string, so an unset Description reads "" and
        /// DescriptionVisibility gives Collapsed.
        /// </summary>
        public static readonly DependencyProperty title = DependencyProperty.Register("Title", typeof(string), typeof(SettingSwitch)
            , new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty description = DependencyProperty.Register("Description", typeof(string), typeof(SettingSwitch)
            , new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty state = DependencyProperty.Register("State", typeof(bool), typeof(SettingSwitch),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Uses plain metadata with a null default, so a binding on Hint is one-way unless the
        /// binding asks otherwise.
        /// </summary>
        public static readonly DependencyProperty hint = DependencyProperty.Register("Hint", typeof(string), typeof(SettingSwitch),
            new FrameworkPropertyMetadata(null));

        public string Hint
        {
            get
            {
                return (string)GetValue(hint);
            }
            set
            {
                SetValue(hint, value);
            }
        }

        public string Title
        {
            get
            {
                return (string)GetValue(title);
            }
            set
            {
                SetValue(title, value);
            }
        }

        public bool State
        {
            get
            {
                return (bool)GetValue(state);
            }
            set
            {
                SetValue(state, value);
            }
        }

        public string Description
        {
            get
            {
                return (string)GetValue(description);
            }
            set
            {
                SetValue(description, value);
            }
        }

        public Visibility DescriptionVisibility
        {
            get
            {
                // Null or empty text collapses the description. Any text of length 1 or more shows
                // it.
                if (Description == null || Description.Length <= 0)
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }

        public SettingSwitch()
        {
            InitializeComponent();
        }
    }
}
