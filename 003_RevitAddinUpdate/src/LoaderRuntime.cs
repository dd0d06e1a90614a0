using System.Globalization;

namespace RevitAddin.Update;

/// <summary>One Revit major release's payload TFM/year identity.</summary>
public readonly record struct LoaderTarget(string Tfm, int RevitYear)
{
    public override string ToString() => $"{Tfm} (Revit {RevitYear.ToString(CultureInfo.InvariantCulture)})";
}

/// <summary>
/// Release-wide runtime facts shared by callers that need the payload's target identity.
/// </summary>
public static class LoaderRuntime
{
    /// <summary>The single TFM this release's payload compiles against.</summary>
    public static string Tfm { get; } = "net8.0-windows";

    /// <summary>The exact versioned loader target for a Revit version number's year.</summary>
    public static LoaderTarget TargetFor(string revitVersionNumber)
    {
        // Digits only, so "2025" becomes year 2025, while null, " 2025", "-1" or "2025.1" throw.
        // Any digit run that fits an int is accepted as the year.
        if (!int.TryParse(
            revitVersionNumber,
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var year))
        {
            throw new FormatException($"Revit's version number '{revitVersionNumber}' is not a year.");
        }

        return new(Tfm, year);
    }
}
