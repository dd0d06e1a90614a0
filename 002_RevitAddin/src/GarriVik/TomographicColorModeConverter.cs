/*
 * Binds an enum-valued property to a set of per-option toggles: a toggle is true when the value
 * equals its ConverterParameter. Checking a toggle writes that parameter back. Unchecking returns
 * Binding.DoNothing, so nothing is written.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace GarriVik;

//---------------------------------------------------------------------

public class TomographicColorModeConverter : IValueConverter
{
	//---------------------------------------------------------------------
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		// Equals is type-sensitive, so the parameter must be an instance of the enum, not its name
		// as a string.
		return value != null && value.Equals(parameter);
	}

	//---------------------------------------------------------------------
	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		return (bool)value ? parameter : Binding.DoNothing;
	}
}
