using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WpfApplication
{
    /// <summary>
    /// True (or Visible, for a Visibility target) when an enum value has the name that the
    /// parameter gives. Back: true gives that value; false gives the enum's None, where it has one.
    /// </summary>
    public class EnumMatchConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool match = value != null && value.ToString() == (string)parameter;
            if (targetType == typeof(Visibility))
            {
                return match ? Visibility.Visible : Visibility.Collapsed;
            }
            return match;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool && (bool)value)
            {
                return Enum.Parse(targetType, (string)parameter);
            }
            return Enum.IsDefined(targetType, "None") ? Enum.Parse(targetType, "None") : Binding.DoNothing;
        }
    }
}
