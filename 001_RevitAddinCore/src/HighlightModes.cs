namespace RevitAddin.Core;

/// <summary>
/// Wire vocabulary for <see cref="HighlightMode"/>: the plain strings the
/// transport carries.
/// </summary>
public static class HighlightModes
{
    /// <summary>
    /// Exact, case-sensitive match. Null or an unknown string returns false and still sets mode to
    /// Off.
    /// </summary>
    public static bool TryParse(string value, out HighlightMode mode)
    {
        switch (value)
        {
            case "managed":
                mode = HighlightMode.Managed;
                return true;
            case "latest_changes":
                mode = HighlightMode.LatestChanges;
                return true;
            case "off":
                mode = HighlightMode.Off;
                return true;
        }

        mode = HighlightMode.Off;
        return false;
    }
}
