/*
 * Keeps the RGB channels of a bound Color and replaces only its alpha, chosen by a one-letter
 * string parameter. Input that is not a Color, or a parameter that is not a string, yields
 * Colors.Transparent. The mapping is one-way, so ConvertBack throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace GarriVik;

//---------------------------------------------------------------------

public class ColorVariantConverter : IValueConverter
{
    //---------------------------------------------------------------------
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if ( value is Color baseColor && parameter is string color )
        {
            Color newColor = baseColor;
            // "R" sets alpha to 64, "G" to 115 and "B" to 89; any other string returns the base
            // color unchanged. For example, (A255, R10, G20, B30) with "G" becomes (A115, R10,
            // G20, B30).
            switch (color)
            {
                case "R":
                    newColor = Color.FromArgb(64, baseColor.R, baseColor.G, baseColor.B);
                    break;
                case "G":
                    newColor = Color.FromArgb(115, baseColor.R, baseColor.G, baseColor.B);
                    break;
                case "B":
                    newColor = Color.FromArgb(89, baseColor.R, baseColor.G, baseColor.B);
                    break;
            }
            return newColor;
        }
        return Colors.Transparent;
    }

    //---------------------------------------------------------------------
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
