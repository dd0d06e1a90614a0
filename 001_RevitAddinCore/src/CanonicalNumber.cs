using System.Globalization;

namespace RevitAddin.Core;

/// <summary>The one number form an apply response carries: invariant culture,
/// round-trip form, rounded to six decimals, with negative zero written as zero.</summary>
public static class CanonicalNumber
{
    public const int Decimals = 6;
    public static string Of(double value)
    {
        // Six decimals, ties to even: 1.23456789 becomes 1.234568.
        var rounded = Math.Round(value, Decimals, MidpointRounding.ToEven);
        // A tiny negative such as -0.0000001 rounds to negative zero, which equals 0 and so is
        // written "0", not "-0".
        return (rounded == 0 ? 0 : rounded).ToString("R", CultureInfo.InvariantCulture);
    }
}
