/*
 * Maps a float linearly from [SourceMin, SourceMax] onto [TargetMin, TargetMax] for binding, and
 * maps a double back the other way. Results are not clamped.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace GarriVik;

//---------------------------------------------------------------------
public class FloatToRangeConverter : IValueConverter
{
	public double SourceMin { get; set; }
	public double SourceMax { get; set; }
	public double TargetMin { get; set; }
	public double TargetMax { get; set; }

	//---------------------------------------------------------------------
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		if ( value is float floatValue )
		{
			// Example: with source 0..1 and target 0..100, 0.25 becomes 25. Values outside the
			// source range extrapolate. If SourceMin equals SourceMax, the division gives infinity
			// or NaN.
			double result = (floatValue - SourceMin) / (SourceMax - SourceMin) * (TargetMax - TargetMin) + TargetMin;
			return result;
		}
		// Non-float input returns a boxed int 0, not a double.
		return 0;
	}

	//---------------------------------------------------------------------
	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		if ( value is double doubleValue )
		{
			// The reverse of the formula above. It accepts only double and returns a double, not a
			// float.
			double result = (doubleValue - TargetMin) / (TargetMax - TargetMin) * (SourceMax - SourceMin) + SourceMin;
			return result;
		}
		return 0.0;
	}
}
