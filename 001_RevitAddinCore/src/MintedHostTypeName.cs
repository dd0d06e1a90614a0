namespace RevitAddin.Core;

/// <summary>The name Lanlafen AI gives a wall or floor type minted from a drawn layer stack, and the search over those names.</summary>
/// <remarks>A type minted once is reused by its name, so a name must stand for one buildable width on one stack: it carries the
/// element kind, the caller's tag, the buildable width, and the stack's signature.</remarks>
public static class MintedHostTypeName
{
    /// <summary>Two widths within this many metres (one micron) are one width.</summary>
    private const double SameWidthMeters = 1e-06;

    /// <summary>The name for a wall/floor assembly stacking <paramref name="layers"/> into <paramref name="thicknessMeters"/>.</summary>
    /// <param name="elementNoun">"wall" or "floor": the kind word the name carries.</param>
    /// <param name="discriminator">The tag the type is minted under; empty when none applies.</param>
    /// <param name="layers">The drawn stack, in wire order.</param>
    /// <param name="thicknessMeters">The thickness the buildable width is derived from.</param>
    /// <param name="stated">The stated shell counts passed to the stack's signature.</param>
    /// <param name="inches">Whether the width is spelled in inches rather than millimetres.</param>
    public static string For(string elementNoun, string discriminator, IReadOnlyList<MaterialLayerSpec> layers, double thicknessMeters, StatedShellCounts stated = default, bool inches = false)
    {
        // The name carries the buildable width derived from the stack, not thicknessMeters itself.
        var buildable = CompoundStructurePlan.BuildableWidthMeters(layers, thicknessMeters);
        // Only the millimetre spelling gets "mm" appended here; the inch spelling is used as
        // MintedTypeName.Inches returns it.
        return Spell(elementNoun, discriminator, layers, stated, inches ? MintedTypeName.Inches(buildable) : MintedTypeName.Millimeters(buildable) + "mm");
    }

    /// <summary>Every name the width could be spelled with: the requested unit first, then the other, collapsed when the two agree.</summary>
    public static IReadOnlyList<string> Candidates(string elementNoun, string discriminator, IReadOnlyList<MaterialLayerSpec> layers, double thicknessMeters, StatedShellCounts stated, bool inches)
    {
        var primary = For(elementNoun, discriminator, layers, thicknessMeters, stated, inches);
        var alternate = For(elementNoun, discriminator, layers, thicknessMeters, stated, !inches);
        // Distinct keeps the first occurrence, so the requested spelling stays first and a width
        // spelled the same both ways gives one name.
        return new[] { primary, alternate }.Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>The <paramref name="name"/> at <paramref name="ordinal"/>: itself for the first, then ` #2`, ` #3`, and onward.</summary>
    public static string Numbered(string name, int ordinal)
        => ordinal > 1 ? name + " #" + ordinal.ToString(System.Globalization.CultureInfo.InvariantCulture) : name;

    /// <summary>Decides the host type a miss reuses or mints. Each candidate's numbered names are walked in turn: a held name whose width is
    /// not merely near the requested one is reused; a held name within <paramref name="matchToleranceMeters"/> but not equal moves the walk on;
    /// the first free name of the first candidate is the one to mint, else the first candidate's bare name.</summary>
    /// <param name="candidates"><see cref="Candidates"/>, requested spelling first.</param>
    /// <param name="find">Resolves a name to the width of the type holding it, or null when nothing holds it.</param>
    /// <param name="requestedWidthMeters">The width the miss asked for.</param>
    /// <param name="matchToleranceMeters">How close a held width may stand to the requested one and still be another spelling of it.</param>
    public static HostTypePick Pick(IReadOnlyList<string> candidates, Func<string, HostTypeWidth?> find, double requestedWidthMeters, double matchToleranceMeters)
    {
        // An empty candidate list is not caught here and throws at candidates[0].
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(find);
        string? fallback = null;
        foreach (var candidate in candidates)
        {
            // The walk ends only on a free name or a reuse, so it relies on find returning null
            // for some ordinal.
            for (var ordinal = 1; ; ordinal++)
            {
                var numbered = Numbered(candidate, ordinal);
                if (find(numbered) is not { } held)
                {
                    // Only the first candidate's first free name is kept; later candidates never
                    // set the fallback.
                    fallback ??= candidate == candidates[0] ? numbered : null;
                    break;
                }

                // With requested 0.200 m and tolerance 0.005 m: held 0.2000005 or 0.250 is reused,
                // held 0.203 moves to the next ordinal, and a held type with no width is reused.
                if (!NearButNotEqual(held.Meters, requestedWidthMeters, matchToleranceMeters))
                {
                    return new HostTypePick(numbered, numbered);
                }
            }
        }

        // No reuse found: mint the first candidate's first free numbered name.
        return new HostTypePick(null, fallback ?? candidates[0]);
    }

    /// <summary>Whether a held width stands within the tolerance of the requested one without being it.</summary>
    private static bool NearButNotEqual(double? liveMeters, double requestedMeters, double toleranceMeters)
        => liveMeters is { } meters && Math.Abs(meters - requestedMeters) > SameWidthMeters && Math.Abs(meters - requestedMeters) <= toleranceMeters;

    /// <summary>Spells a name from a chosen <paramref name="size"/>.</summary>
    private static string Spell(string elementNoun, string discriminator, IReadOnlyList<MaterialLayerSpec> layers, StatedShellCounts stated, string size)
    {
        ArgumentNullException.ThrowIfNull(elementNoun);
        ArgumentNullException.ThrowIfNull(discriminator);
        ArgumentNullException.ThrowIfNull(layers);
        // An empty discriminator adds no word and no extra space, giving "Lanlafen AI wall 200mm"
        // followed by the signature.
        var shellLead = discriminator.Length > 0 ? discriminator + " " : string.Empty;
        var stack = CompoundStructurePlan.Signature(layers, stated);
        // An empty signature leaves no trailing space.
        var stackPart = stack.Length > 0 ? " " + stack : string.Empty;
        return "Lanlafen AI " + elementNoun + " " + shellLead + size + stackPart;
    }
}

/// <summary>The width of a held host type, when it has one.</summary>
public readonly record struct HostTypeWidth(double? Meters);

/// <summary>Which host type a miss uses: a held type reused under its own name (null when none matches), and the name to mint under otherwise.</summary>
public sealed record HostTypePick(string? Reuse, string? Mint);
