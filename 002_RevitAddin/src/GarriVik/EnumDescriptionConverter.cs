/*
 * Turns enum values into display text taken from their DescriptionAttribute, falling back to the
 * member name, and exposes this as a one-way WPF converter.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Data;

namespace GarriVik
{
    public static class EnumExtensions
    {
        public static string GetDescription(this Enum value)
        {
            // GetField returns null when the value has no single named member, for example a
            // combined flags value or an undefined number, so the ToString text is returned
            // instead.
            FieldInfo field = value.GetType().GetField(value.ToString());
            DescriptionAttribute attribute = field?.GetCustomAttribute<DescriptionAttribute>();
            return attribute?.Description ?? value.ToString();
        }
    }

    public class EnumDescriptionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Values that are not enums pass through unchanged.
            return value is Enum e ? e.GetDescription() : value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
