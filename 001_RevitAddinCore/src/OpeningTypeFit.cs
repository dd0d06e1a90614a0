namespace RevitAddin.Core;

using System.Globalization;

public static class OpeningTypeFit
{
    /// <summary>
    /// Whether <paramref name="placedType"/> has been attributed to the change behind
    /// <paramref name="evidence"/>: the placement still describes the symbol, the last
    /// write was verified or authored and its record was not lost behind a post in
    /// flight, and the family type neither changed nor stopped being read.
    /// </summary>
    public static bool HasPlacementEvidence(LiveSymbol placedType, LastWriteEvidence evidence) =>
        (placedType.Placed?.StillDescribes(placedType) ?? false)
        && evidence is
        {
            // Any other verdict, including the default one, means no evidence.
            Verdict: LastWriteVerdict.Verified or LastWriteVerdict.Authored,
            RecordLostBehindAPostInFlight: false,
        }
        && !evidence.ChangedFields.Any(static field => field.Field == "family_type")
        && !evidence.FieldsNoLongerRead.Contains("family_type", StringComparer.Ordinal);

    /// <summary>
    /// A loaded type satisfies a request by the size it gives and the door mechanism it
    /// carries and, when asked, by being the family and type the request authored.
    /// </summary>
    /// <param name="live">The symbol in the document.</param>
    /// <param name="request">The resolved command it should satisfy.</param>
    /// <param name="checkIdentity">Whether the symbol must also honour the authored identity.</param>
    /// <param name="sizeFromHost">Whether the host measures the size, so the request's size is not compared.</param>
    /// <returns>true when the size, the mechanism and, if checked, the identity all match.</returns>
    public static bool Satisfies(OpeningSymbolInfo live, CreateOpeningCommand request, bool checkIdentity, bool sizeFromHost = false)
    {
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(request);

        // Identity is checked only after size and mechanism already fit, and only when
        // checkIdentity is set.
        return FitsSizeAndMechanism(live, request, sizeFromHost)
            && (!checkIdentity || IdentityHonored(live, request));
    }

    /// <summary>
    /// Whether a loaded type holds the design the request carries. The identity is only
    /// checked when the design changed the authored identity since the last write.
    /// </summary>
    public static bool HoldsTheDesign(
        OpeningSymbolInfo live,
        CreateOpeningCommand request,
        CreateOpeningCommand? lastWritten,
        bool sizeFromHost = false) =>
        Satisfies(live, request, IdentityChangedByDesign(request, lastWritten), sizeFromHost);

    /// <summary>
    /// What a command reports when the placement landed on a type that does not hold
    /// the design, or null when it does. A request that may author its own type, whose
    /// requested type was not loaded, is not refused when the landed type fits its size
    /// and mechanism.
    /// </summary>
    public static string? LandedTypeRefusal(
        OpeningSymbolInfo landed,
        CreateOpeningCommand request,
        CreateOpeningCommand? lastWritten,
        bool sizeFromHost = false,
        string change = "rebuild",
        bool requestedTypeLoaded = false)
    {
        ArgumentNullException.ThrowIfNull(landed);
        ArgumentNullException.ThrowIfNull(request);

        // A request whose Authority is not the default, whose requested type was not loaded, is
        // accepted on size and mechanism alone, without the identity check. Otherwise the landed
        // type must hold the design.
        if ((request.Authority != default && !requestedTypeLoaded && FitsSizeAndMechanism(landed, request, sizeFromHost))
            || HoldsTheDesign(landed, request, lastWritten, sizeFromHost))
        {
            return null;
        }

        // With a 0.9 by 2.1 request this reads "the rebuild of door D asked for F:T (0.9 m x 2.1
        // m) but landed ...". It ends with the rollback clause.
        return $"the {change} of {(request.IsWindow ? "window" : "door")} {request.SourceName} asked for {Requested(request)} "
            + $"but landed {landed.FamilyName}:{landed.Name} ({Size(landed.WidthMeters, landed.HeightMeters)})"
            + (requestedTypeLoaded
                ? ", although the requested type is loaded, so its host refused it"
                : "")
            + $", so the {change} rolled back and the original stands as it was";
    }

    /// <summary>
    /// The host setup gap behind a request that may not author its own type and whose
    /// requested type was not loaded, or null when there is none.
    /// </summary>
    public static string? LandedTypeGap(CreateOpeningCommand request, bool requestedTypeLoaded)
    {
        ArgumentNullException.ThrowIfNull(request);

        // This is the complement of the first branch in LandedTypeRefusal. A gap is reported only
        // for a default Authority whose requested type is not loaded.
        if (request.Authority != default || requestedTypeLoaded)
        {
            return null;
        }

        // An empty DslCategory falls back to the platform category name for the opening kind.
        var family = request.DslCategory.Length > 0
            ? request.DslCategory
            : request.IsWindow ? "Windows" : "Doors";

        return HostSetupGap.LoadableFamily(family);
    }

    private static bool IdentityHonored(OpeningSymbolInfo live, CreateOpeningCommand request)
    {
        var (family, type) = OpeningSymbolSelection.AuthoredIdentity(request);
        return OpeningSymbolSelection.IdentityHonored(live, family, type);
    }

    // Whichever identity the author declared; a request missing either half is
    // reported by its size alone.
    private static string Requested(CreateOpeningCommand request)
    {
        var (family, type) = OpeningSymbolSelection.AuthoredIdentity(request);
        return !string.IsNullOrEmpty(family) && !string.IsNullOrEmpty(type)
            ? $"{family}:{type} ({Size(request.WidthMeters, request.HeightMeters)})"
            : $"a {Size(request.WidthMeters, request.HeightMeters)} type";
    }

    private static string Size(double? widthMeters, double? heightMeters) =>
        Meters(widthMeters) + " x " + Meters(heightMeters);

    /// <summary>
    /// Invariant culture keeps the decimal point a "." in any locale. "0.###" rounds to three
    /// places and drops trailing zeros, so 0.9 gives "0.9 m" and 1.23456 gives "1.235 m".
    /// </summary>
    private static string Meters(double? value) =>
        value is { } meters
            ? string.Create(CultureInfo.InvariantCulture, $"{meters:0.###} m")
            : "unsized";

    /// <summary>
    /// Whether the live symbol fits the written request's size and mechanism without
    /// its identity being substituted.
    /// </summary>
    public static bool CreateCouldHavePlaced(OpeningSymbolInfo live, CreateOpeningCommand written, bool sizeFromHost = false)
    {
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(written);

        return FitsSizeAndMechanism(live, written, sizeFromHost)
            && !OpeningSymbolSelection.DecideIdentity(written, live, live, false).Substituted;
    }

    // The structural limits Satisfies and HoldsTheDesign share: the size the
    // placement carries must measure the request's unless the host measured it instead, and a
    // door's leaf count and swing must not contradict the request's.
    private static bool FitsSizeAndMechanism(OpeningSymbolInfo live, CreateOpeningCommand request, bool sizeFromHost) =>
        (sizeFromHost || OpeningSymbolSelection.IsExactSize(live, request.WidthMeters, request.HeightMeters, 0.0001))
        && !ContradictsTheDoor(live, request);

    /// <summary>
    /// Whether the design changed the authored identity: the target declares both halves
    /// of its identity and either nothing was written before or the last write authored
    /// another one.
    /// </summary>
    public static bool IdentityChangedByDesign(CreateOpeningCommand target, CreateOpeningCommand? lastWritten)
    {
        ArgumentNullException.ThrowIfNull(target);

        var (family, type) = OpeningSymbolSelection.AuthoredIdentity(target);
        // A target missing either half never counts as changed, so HoldsTheDesign then skips the
        // identity check.
        if (family.Length > 0 && type.Length > 0)
        {
            // A first write with no earlier request always counts as a change of identity.
            return lastWritten is null
                || (family, type) != OpeningSymbolSelection.AuthoredIdentity(lastWritten);
        }

        return false;
    }

    /// <summary>
    /// Whether two requests ask for the same opening: the same authored identity and
    /// size and, for a door, the same operation, panel count and kind.
    /// </summary>
    public static bool SameRequest(CreateOpeningCommand a, CreateOpeningCommand b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);

        // Both halves are compared with string equality, which is ordinal and case-sensitive. The
        // order they are unpacked in does not change the result.
        var (aType, aFamily) = OpeningSymbolSelection.AuthoredIdentity(a);
        var (bType, bFamily) = OpeningSymbolSelection.AuthoredIdentity(b);
        if (aType != bType || aFamily != bFamily)
        {
            return false;
        }

        // Sizes compare exactly, with no tolerance. Two null sizes are equal, and a null size
        // never equals a set one.
        if (!a.WidthMeters.Equals(b.WidthMeters) || !a.HeightMeters.Equals(b.HeightMeters))
        {
            return false;
        }

        // Door-only fields are ignored for windows. Two windows differing only in operation are
        // the same request.
        if (a.IsWindow)
        {
            return true;
        }

        // A null operation or kind equals only another null.
        return string.Equals(a.Operation, b.Operation, StringComparison.Ordinal)
            && a.PanelCount == b.PanelCount
            && string.Equals(a.DoorKind, b.DoorKind, StringComparison.Ordinal);
    }

    /// <summary>
    /// A door request whose leaf count or swing the loaded type contradicts, or whose
    /// kind the loaded type does not admit. A window has no operation axis to contradict.
    /// </summary>
    private static bool ContradictsTheDoor(OpeningSymbolInfo live, CreateOpeningCommand request) =>
        !request.IsWindow
        && (OpeningSymbolSelection.FitDoor(request.Operation, request.PanelCount, live.Operation, live.PanelCount) == OperationFit.Contradicts
            || !OpeningSymbolSelection.AdmitsKind(request, live));
}
