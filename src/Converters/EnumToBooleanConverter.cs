using System;
using System.Globalization;
using System.Windows.Data;

namespace Calrivel.Converters
{
    /// <summary>
    /// Checks a radio button while the bound enum has the value named by the converter parameter,
    /// and sets that value when the button is checked.
    /// </summary>
    public class EnumToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value.ToString() == (string)parameter;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (bool)value ? Enum.Parse(targetType, (string)parameter) : Binding.DoNothing;
        }
    }
}
