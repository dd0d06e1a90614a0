using RevitAddin.Core;

namespace RevitAddin.Core;

/// <summary>Which type-level parameters a remediation on a staircase is permitted to assert:
/// `STAIRS_ATTR_MAX_RISER_HEIGHT` and `STAIRSTYPE_LANDING_TYPE`.</summary>
public static class StairsTypeClimbPermit
{
    /// <summary>The type parameters permitted: those whose fields are authorized, and only when the
    /// type is AI-authored and this is the ONLY staircase on it, because the asserted value is
    /// type-wide.</summary>
    /// <param name="authorized">The fields authorized across the payload's staircases.</param>
    /// <param name="mintedByFennoRa">Whether the staircase's type is AI-authored.</param>
    /// <param name="otherStairsOnType">Other staircases sharing the type.</param>
    public static IReadOnlyList<string> Parameters(
        IReadOnlyCollection<ElementField> authorized,
        bool mintedByFennoRa,
        int otherStairsOnType)
    {
        ArgumentNullException.ThrowIfNull(authorized);
        // A type-wide value would also change any other staircase on the type, so one sharer
        // blocks every parameter.
        if (!mintedByFennoRa || otherStairsOnType != 0)
            return Array.Empty<string>();
        var names = new List<string>();
        // Climb, when authorized, is always listed before Landings.
        if (authorized.Contains(ElementField.Climb))
            names.Add("STAIRS_ATTR_MAX_RISER_HEIGHT");
        if (authorized.Contains(ElementField.Landings))
            names.Add("STAIRSTYPE_LANDING_TYPE");
        return names;
    }

    /// <summary>
    /// False when the gate fails or neither Climb nor Landings is authorized, including for an
    /// empty set.
    /// </summary>
    public static bool Permits(
        IReadOnlyCollection<ElementField> authorized,
        bool mintedByFennoRa,
        int otherStairsOnType)
        => Parameters(authorized, mintedByFennoRa, otherStairsOnType).Count > 0;
}
