namespace RevitAddin.Core;

/// <summary>
/// An opt-in environment switch: on only when it is set to a yes-word ("1", "true", "yes", "on",
/// any case, surrounding spaces ignored). Unset, empty or anything else leaves the feature off.
/// </summary>
public static class OptInFlag
{
    private static readonly string[] Yes = ["1", "true", "yes", "on"];

    public static bool IsEnabled(string? value) =>
        value is not null && Yes.Contains(value.Trim(), StringComparer.OrdinalIgnoreCase);
}
