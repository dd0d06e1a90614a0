namespace RevitAddin.Core;

/// <summary>
/// The native write of a floor's structural role: the carrier value, and the boolean keyword exactly
/// one value earns.
///
/// Pure core because the mapping is indivisible with its tests: only <c>slab_on_grade</c> sets the
/// keyword, and every other value writes it false.
/// </summary>
public static class FloorStructuralRoleMapping
{
    /// <summary>The carrier the descriptor names: the declared role, or "none" when there is none.</summary>
    public static string ToCarrier(string? role) => string.IsNullOrEmpty(role) ? "none" : role;

    /// <summary>
    /// The boolean's target and whether to write it: always written, <c>true</c> for
    /// <c>slab_on_grade</c> and <c>false</c> for any other value, null included.
    /// </summary>
    public static (bool Writes, bool Value) ToNativeIntent(string? role) => role == "slab_on_grade"
        ? (true, true)
        : (true, false);
}
