/*
 * Returns a WPF Visibility that is Visible whenever the bound connection state differs from the
 * state named by the converter parameter, so an element hides only in that one state; converting
 * back throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Calrivel.VPN;

namespace Calrivel.Converters
{
    public class ConnectionStateCheckInverted : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter must match one of the four lowercase names exactly; any other text, or
            // a null parameter, falls to the default and collapses the element whatever the state.
            switch ((string)parameter)
            {
                case "disconnected":
                    return (ConnectionStates)value != ConnectionStates.Disconnected ? Visibility.Visible : Visibility.Collapsed;
                case "disconnecting":
                    return (ConnectionStates)value != ConnectionStates.Disconnecting ? Visibility.Visible : Visibility.Collapsed;
                case "connecting":
                    return (ConnectionStates)value != ConnectionStates.Connecting ? Visibility.Visible : Visibility.Collapsed;
                case "connected":
                    return (ConnectionStates)value != ConnectionStates.Connected ? Visibility.Visible : Visibility.Collapsed;
                default:
                    return Visibility.Collapsed;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
