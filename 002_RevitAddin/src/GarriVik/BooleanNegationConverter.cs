/*
 * A WPF binding converter that inverts a bool in both directions, so a control can bind to the
 * opposite of a flag and write the opposite back.
 */
using System;
using System.Windows.Data;

namespace GarriVik
{
    public class BooleanNegationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Unboxing means a null or non-bool value throws instead of passing through.
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return !(bool)value;
        }
    }
}
