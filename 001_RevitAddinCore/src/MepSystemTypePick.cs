using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>The system type a MEP run is placed in, chosen from the system types the document holds. Lanlafen AI never changes a type it finds,
/// so a run goes into the type the design names, else a type already holding the run's classification, else a new type Lanlafen AI creates
/// under Revit's own name for that classification. A named type holding another classification, or a name taken by another type, is refused.</summary>
public readonly record struct MepSystemTypePick(MepSystemTypeAction Action, string Name, string Classification, string Reason, string? Missing = null)
{
    /// <summary>The classifications Lanlafen AI can create a piping system type for.</summary>
    private static readonly HashSet<MepSystemClassification> _pipeClassifications =
    [
        MepSystemClassification.SupplyHydronic,
        MepSystemClassification.ReturnHydronic,
        MepSystemClassification.Sanitary,
        MepSystemClassification.Vent,
        MepSystemClassification.DomesticHotWater,
        MepSystemClassification.DomesticColdWater,
        MepSystemClassification.OtherPipe,
        MepSystemClassification.FireProtectWet,
        MepSystemClassification.FireProtectDry,
        MepSystemClassification.FireProtectPreaction,
        MepSystemClassification.FireProtectOther,
    ];

    /// <summary>The classifications Lanlafen AI can create a mechanical system type for.</summary>
    private static readonly HashSet<MepSystemClassification> _ductClassifications =
    [
        MepSystemClassification.SupplyAir,
        MepSystemClassification.ReturnAir,
        MepSystemClassification.ExhaustAir,
        MepSystemClassification.OtherAir,
    ];

    /// <summary>The name Lanlafen AI gives a system type it creates for each classification.</summary>
    private static readonly Dictionary<MepSystemClassification, string> _namedAfter = new()
    {
        [MepSystemClassification.SupplyHydronic] = "Hydronic Supply",
        [MepSystemClassification.ReturnHydronic] = "Hydronic Return",
        [MepSystemClassification.Sanitary] = "Sanitary",
        [MepSystemClassification.Vent] = "Vent",
        [MepSystemClassification.DomesticHotWater] = "Domestic Hot Water",
        [MepSystemClassification.DomesticColdWater] = "Domestic Cold Water",
        [MepSystemClassification.OtherPipe] = "Other",
        [MepSystemClassification.FireProtectWet] = "Wet Fire Protection",
        [MepSystemClassification.FireProtectDry] = "Dry Fire Protection",
        [MepSystemClassification.FireProtectPreaction] = "Pre-Action Fire Protection",
        [MepSystemClassification.FireProtectOther] = "Other Fire Protection",
        [MepSystemClassification.SupplyAir] = "Supply Air",
        [MepSystemClassification.ReturnAir] = "Return Air",
        [MepSystemClassification.ExhaustAir] = "Exhaust Air",
        [MepSystemClassification.OtherAir] = "Other Air",
    };

    /// <summary>Picks the system type for a run of <paramref name="curve"/>.</summary>
    /// <param name="candidates">The document's system types; the pick sorts its own copy by name, so it never depends on the order they are listed in.</param>
    /// <param name="system">The issued system; when its <see cref="MepRunSystem.SystemTypeName"/> is set the document must hold exactly that type, and when
    /// its classification is determined the type must hold it. Null or an unclassified system takes the curve's unstated classification.</param>
    /// <param name="curve">The run's curve kind: a pipe run is placed in a piping type, a duct run in a mechanical type.</param>
    /// <returns>The type to place the run in, and why.</returns>
    public static MepSystemTypePick For(IReadOnlyList<MepTypeCandidate> candidates, MepRunSystem? system, MepCurveKind curve)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        // Other curve kinds have no unstated classification and throw here.
        var unstated = MepRevitChoices.UnstatedClassification(curve)
            ?? throw new ArgumentOutOfRangeException(nameof(curve), curve, "only a pipe or a duct is placed in a system type");
        var determined = system is not null && system.Classification is not MepSystemClassification.NotStated;
        // The classification is carried as the enum member name, compared against each candidate's
        // Detail and parsed back below.
        var classification = determined ? system!.Classification.ToString() : unstated;
        // Ordinal sort makes every FirstOrDefault below deterministic: when several types qualify,
        // the ordinally first name wins, so "Alpha" comes before "alpha".
        var ordered = candidates.OrderBy(candidate => candidate.Name, StringComparer.Ordinal).ToArray();

        if (system is not null && system.SystemTypeName is { Length: > 0 })
        {
            // The type the design names; where the design states a classification, the type must hold it.
            var match = ordered.FirstOrDefault(candidate => candidate.Name == system.SystemTypeName);
            // A null Name marks no match.
            var exact = match.Name;
            if (exact is not null)
            {
                // An undetermined classification uses the named type whatever its Detail; only a
                // determined one must equal it.
                return determined && match.Detail != classification
                    ? Refuse(
                        $"The document's system type '{exact}' is {match.Detail}, not the {classification} the design states; " +
                        "Lanlafen AI never changes a type it finds. Rename that type, or name another system type in the design.")
                    : Use(exact);
            }

            // Revit takes two names differing only in letter case as one name.
            var twin = ordered.FirstOrDefault(candidate => string.Equals(candidate.Name, system.SystemTypeName, StringComparison.OrdinalIgnoreCase)).Name;
            // This check runs only after the exact ordinal match fails, so an exact spelling is
            // never refused as a twin.
            if (twin is not null)
            {
                return Refuse(
                    $"The document's system type '{twin}' differs from the '{system.SystemTypeName}' the design names only " +
                    $"in letter case, and Revit takes them as one name; name the type exactly as the document spells it.");
            }

            // A missing named type is created only with a determined classification creatable for
            // this curve; the unstated classification is never enough to create a named type.
            return determined && Creatable(curve).Contains(system.Classification)
                ? new MepSystemTypePick(MepSystemTypeAction.Create, system.SystemTypeName, classification, "")
                : new MepSystemTypePick(
                    MepSystemTypeAction.Refuse,
                    "",
                    "",
                    "The document has no system type '" + system.SystemTypeName + "', and Lanlafen AI cannot make it: " +
                    (determined ? "Revit makes no " + classification + " system type through its API" : "the design states no classification to make it with") +
                    "; add '" + system.SystemTypeName + "' in Revit (or start from a template that has it), then apply again.",
                    curve == MepCurveKind.Pipe ? "piping_system_type" : "mechanical_system_type");
        }

        // A type already holding the classification, whatever its name.
        var named = ordered.FirstOrDefault(candidate => candidate.Detail == classification).Name;
        // Reached only when the design names no type; any name holding the classification is
        // reused.
        if (named is not null)
        {
            return Use(named);
        }

        // Missing names the settings field a person fills to supply the type.
        var field = curve == MepCurveKind.Pipe ? "piping_system_type" : "mechanical_system_type";

        // Otherwise a new type under Revit's name for the classification, unless that name is already taken.
        var parsed = Enum.Parse<MepSystemClassification>(classification);
        // A determined classification of the other curve kind, such as SupplyAir on a pipe, is not
        // creatable and falls to the refusal below.
        if (_namedAfter.TryGetValue(parsed, out var revitName) && Creatable(curve).Contains(parsed))
        {
            // Matched ignoring case, since Revit takes such names as one; any type found here
            // holds another classification, as none held this one above.
            var taken = ordered.FirstOrDefault(candidate => string.Equals(candidate.Name, revitName, StringComparison.OrdinalIgnoreCase));
            var existing = taken.Name;
            // The refusal reports the taken type's actual spelling and classification, so the
            // person can find it.
            return existing is not null
                ? new MepSystemTypePick(
                    MepSystemTypeAction.Refuse,
                    "",
                    "",
                    $"The document has no {classification} system type, and the name Lanlafen AI would give one, '{revitName}', is taken by its " +
                    $"'{existing}' ({taken.Detail}); Lanlafen AI never changes a type it finds. Rename that type, or add a {classification} system type.",
                    field)
                : new MepSystemTypePick(MepSystemTypeAction.Create, revitName, classification, "");
        }

        // Reached when the classification has no name to create under or is not creatable for this
        // curve.
        return new MepSystemTypePick(
            MepSystemTypeAction.Refuse,
            "",
            "",
            "The document has no " + classification + " system type, and Revit makes none through its API; add one in Revit (or start from a template that has one), then apply again.",
            field);
    }

    /// <summary>The classifications Lanlafen AI can create a system type for on <paramref name="curve"/>.</summary>
    private static HashSet<MepSystemClassification> Creatable(MepCurveKind curve)
        => curve == MepCurveKind.Pipe ? _pipeClassifications : _ductClassifications;

    /// <summary>
    /// Use and Refuse carry no classification; only Create does.
    /// </summary>
    private static MepSystemTypePick Use(string name)
        => new(MepSystemTypeAction.Use, name, "", "");

    private static MepSystemTypePick Refuse(string reason)
        => new(MepSystemTypeAction.Refuse, "", "", reason);
}
