
namespace RevitAddin.Core;

/// <summary>Chooses which loaded opening symbol serves a requested door or window: host compatibility, ranking by
/// authored identity, operation fit and size, and the eligibility of doors whose family is demanded.</summary>
public static class OpeningSymbolSelection
{
    /// <summary>
    /// Dropped lists the symbols not kept for the host, even when Kept fell back to the whole
    /// library.
    /// </summary>
    public sealed record HostCompatibleCandidates(
        IReadOnlyList<OpeningSymbolInfo> Kept,
        IReadOnlyList<OpeningSymbolInfo> Dropped,
        bool FellBackToAll)
    {
        /// <summary>
        /// Distinct collapses several types of one family on the same host into one label, so two
        /// dropped types of one roof-stamped family give one entry.
        /// </summary>
        public IReadOnlyList<string> DroppedFamilies => [.. Dropped.Select(symbol => $"{symbol.FamilyName} ({symbol.HostKind})").Distinct()];
    }

    public static HostCompatibleCandidates KeepHostCompatible(
        IReadOnlyList<OpeningSymbolInfo> available, string? requiredHost)
    {
        ArgumentNullException.ThrowIfNull(available);
        // A null or blank host keeps everything and drops nothing.
        if (string.IsNullOrWhiteSpace(requiredHost))
            return new HostCompatibleCandidates(available, [], FellBackToAll: false);

        // A roof takes only symbols stamped for it: unstamped symbols are kept for other hosts, and only there
        // does an empty result fall back to the whole library.
        var strict = requiredHost == "roof";
        var kept = new List<OpeningSymbolInfo>(available.Count);
        var dropped = new List<OpeningSymbolInfo>();
        // Host names compare ordinally and case-sensitively. An exact match is always kept; an
        // unstamped symbol is kept only for hosts other than a roof.
        foreach (var symbol in available)
            (symbol.HostKind == requiredHost || (!strict && string.IsNullOrEmpty(symbol.HostKind)) ? kept : dropped).Add(symbol);
        // The fallback needs something dropped, so an empty library returns an empty Kept with
        // FellBackToAll false. On fallback Kept is the whole input, while Dropped still lists the
        // mismatched symbols for the report.
        if (!strict && kept.Count == 0 && dropped.Count > 0)
            return new HostCompatibleCandidates(available, dropped, FellBackToAll: true);

        return new HostCompatibleCandidates(kept, dropped, FellBackToAll: false);
    }

    /// <summary>
    /// Every type of the refused family is removed, and the rest keep their order.
    /// </summary>
    public static IReadOnlyList<OpeningSymbolInfo> CandidatesAfterRefusal(
        IReadOnlyList<OpeningSymbolInfo> remaining, string refusedFamily)
        => [.. remaining.Where(candidate => candidate.FamilyName != refusedFamily)];

    /// <summary>Door operation vocabulary is a closed one: relative to the requested mechanism a stated symbol is
    /// compatible or not. A request naming no mechanism matches anything; a symbol stating none is unstated.</summary>
    public static OperationFit FitOperation(string requestedOperation, string symbolOperation)
    {
        // This is checked first, so a request naming no mechanism matches even a symbol that
        // states none.
        if (!DoorPanelOperations.NamesAMechanism(requestedOperation)) return OperationFit.Match;
        if (!DoorPanelOperations.NamesAMechanism(symbolOperation)) return OperationFit.Unstated;
        return requestedOperation == symbolOperation ? OperationFit.Match : OperationFit.Contradicts;
    }

    /// <summary>For a panel-count request, <see cref="OperationFit.Match"/> requires the symbol's panel count to
    /// match the request exactly (e.g. request 4, symbol declares 4). A missing or zero symbol count is
    /// <see cref="OperationFit.Unstated"/> (not declared); a request of zero or less matches anything.</summary>
    public static OperationFit FitPanelCount(int requested, int? declared)
    {
        if (requested <= 0) return OperationFit.Match;
        // A null, zero or negative declared count falls through to Unstated.
        if (declared is > 0) return requested == declared ? OperationFit.Match : OperationFit.Contradicts;
        return OperationFit.Unstated;
    }

    /// <summary>A door's request is judged as a whole: the worst of the mechanism fit and the leaf-count fit.</summary>
    public static OperationFit FitDoor(string requestedOperation, int requestedPanelCount, string declaredOperation, int? declaredPanelCount)
        => (OperationFit)Math.Max((int)FitOperation(requestedOperation, declaredOperation), (int)FitPanelCount(requestedPanelCount, declaredPanelCount));

    /// <summary>
    /// Compared as a tuple, operation fit outranks leaf-count fit, so an operation that contradicts
    /// sorts after every operation match whatever the panel counts. FitDoor instead keeps only the
    /// worse of the two, and that worst-of relies on OperationFit's underlying values running from
    /// best to worst.
    /// </summary>
    private static (OperationFit Operation, OperationFit PanelCount) DoorFitOrder(string requestedOperation, int requestedPanelCount, OpeningSymbolInfo symbol)
        => (FitOperation(requestedOperation, symbol.Operation), FitPanelCount(requestedPanelCount, symbol.PanelCount));

    /// <summary>Ranks by authored identity first (exact family and type, then family), then by the fit to the
    /// requested operation and panel count, then by closeness in size. Duplicate family/type pairs are dropped.</summary>
    public static IReadOnlyList<OpeningSymbolInfo> Rank(
        string? authoredFamily,
        string? authoredType,
        double widthMeters,
        double heightMeters,
        IReadOnlyList<OpeningSymbolInfo> available,
        string requestedOperation = "",
        int requestedPanelCount = 0)
    {
        ArgumentNullException.ThrowIfNull(available);
        if (available.Count == 0)
            return [];

        var authoredExactCandidate = FamilyIdentitySelection.MatchExact(authoredFamily, authoredType, available);
        var hasAuthoredFamily = !string.IsNullOrWhiteSpace(authoredFamily);
        // OrderBy and ThenBy are stable, so candidates tied on all three keys keep their library
        // order. Tier 0 compares against the exact match's own names, so every duplicate of that
        // pair lands in tier 0.
        var classified = available
            .OrderBy(symbol => authoredExactCandidate is not null
                && symbol.FamilyName == authoredExactCandidate.FamilyName && symbol.Name == authoredExactCandidate.Name ? 0 :
                hasAuthoredFamily && symbol.FamilyName == authoredFamily ? 1 : 2)
            .ThenBy(symbol => DoorFitOrder(requestedOperation, requestedPanelCount, symbol))
            .ThenBy(symbol => SizeDistance(symbol, widthMeters, heightMeters));
        var ranked = new List<OpeningSymbolInfo>(available.Count);
        // Duplicates are dropped after sorting, so the best-ranked copy of a family/type pair
        // survives. Names compare ordinally and case-sensitively.
        var seen = new HashSet<(string FamilyName, string TypeName)>();
        foreach (var symbol in classified)
            if (seen.Add((symbol.FamilyName, symbol.Name)))
                ranked.Add(symbol);
        return ranked;
    }

    public static bool IsExactSize(OpeningSymbolInfo symbol, double widthMeters, double heightMeters, double toleranceMeters = 0.0001)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        // A non-positive requested dimension is not checked, and a missing symbol dimension counts
        // as zero. The tolerance bounds the sum of both differences: a 0.9 × 2.1 request against a
        // 0.90005 × 2.10004 symbol differs by 0.00009 in all and counts as exact.
        var widthDifference = widthMeters > 0 ? Math.Abs((symbol.WidthMeters ?? 0) - widthMeters) : 0;
        var heightDifference = heightMeters > 0 ? Math.Abs((symbol.HeightMeters ?? 0) - heightMeters) : 0;
        return widthDifference + heightDifference <= toleranceMeters;
    }

    /// <summary>After symbols are ranked, keep only those whose operation and leaf-count fit equals the best fit
    /// among them, when the request names a mechanism or a panel count.</summary>
    public static IReadOnlyList<OpeningSymbolInfo> RestrictToRequestedOperation(
        IReadOnlyList<OpeningSymbolInfo> ranked,
        string requestedOperation,
        int requestedPanelCount = 0)
    {
        ArgumentNullException.ThrowIfNull(ranked);
        // With neither a mechanism nor a positive panel count, the same list is returned
        // unfiltered.
        if (ranked.Count == 0 || (!DoorPanelOperations.NamesAMechanism(requestedOperation) && requestedPanelCount <= 0)) return ranked;

        // Every candidate tied with the best fit is kept in ranked order, so a non-empty list
        // never comes back empty. When all candidates contradict the request, all of them stay.
        var bestFit = ranked.Min(candidate => DoorFitOrder(requestedOperation, requestedPanelCount, candidate));

        return [.. ranked.Where(candidate =>
        {
            var fit = DoorFitOrder(requestedOperation, requestedPanelCount, candidate);
            return fit == bestFit;
        })];
    }

    /// <summary>Which candidates a minted symbol may be derived from: confined to the authored family, with a
    /// previously minted derivative first. Such a derivative that is not the requested size is returned alone;
    /// otherwise the candidates are narrowed to the best operation fit.</summary>
    public static IReadOnlyList<OpeningSymbolInfo> MintCandidates(
        IReadOnlyList<OpeningSymbolInfo> ranked,
        string? authoredFamily,
        double requestedWidthM,
        double requestedHeightM,
        string requestedOperation = "",
        int requestedPanelCount = 0)
    {
        var confinedToFamily = RestrictToAuthoredFamily(ranked, authoredFamily);
        var furnished = PreferPreviouslyMintedDerivative(confinedToFamily, requestedWidthM, requestedHeightM, requestedOperation);
        // The head differs only when a minted derivative was promoted, and that derivative is
        // returned alone unless it is the requested size. A dimension the derivative does not
        // declare as positive is passed as zero, so IsExactSize ignores it. The Count guard keeps
        // furnished[0] from indexing an empty list.
        if (confinedToFamily.Count > 0 && furnished[0] != confinedToFamily[0]
            && !IsExactSize(furnished[0], furnished[0].WidthMeters > 0 ? requestedWidthM : 0, furnished[0].HeightMeters > 0 ? requestedHeightM : 0))
            return [furnished[0]];

        return RestrictToRequestedOperation(furnished, requestedOperation, requestedPanelCount);
    }

    /// <summary>Confines ranked candidates to the authored family when any of them belongs to it.</summary>
    public static IReadOnlyList<OpeningSymbolInfo> RestrictToAuthoredFamily(
        IReadOnlyList<OpeningSymbolInfo> ranked, string? authoredFamily)
    {
        ArgumentNullException.ThrowIfNull(ranked);
        if (string.IsNullOrWhiteSpace(authoredFamily))
            return ranked;

        var inFamily = ranked.Where(candidate => candidate.FamilyName == authoredFamily).ToList();
        // When no candidate belongs to the family, the whole ranked list is returned, so the
        // result is not always confined to it.
        return inFamily.Count == 0 ? ranked : inFamily;
    }

    /// <summary>Behind the current head candidate, the first minted derivative of it is moved to the front.</summary>
    public static IReadOnlyList<OpeningSymbolInfo> PreferPreviouslyMintedDerivative(
        IReadOnlyList<OpeningSymbolInfo> candidates,
        double requestedWidthM,
        double requestedHeightM,
        string requestedOperation = "")
    {
        ArgumentNullException.ThrowIfNull(candidates);
        if (candidates.Count < 2)
            return candidates;

        var furnished = candidates[0];
        var mintedIndex = -1;
        // Only the first derivative is promoted, and the old head drops to second place: [A, B, M,
        // C] with M minted from A becomes [M, A, B, C].
        for (var index = 1; index < candidates.Count; index++)
            if (SymbolTypeMint.IsMintedDerivativeOf(candidates[index], furnished, requestedWidthM, requestedHeightM, requestedOperation))
            {
                mintedIndex = index;
                break;
            }

        if (mintedIndex < 0)
            return candidates;

        var reordered = new List<OpeningSymbolInfo>(candidates.Count) { candidates[mintedIndex] };
        for (var index = 0; index < candidates.Count; index++)
            if (index != mintedIndex)
                reordered.Add(candidates[index]);
        return reordered;
    }

    /// <summary>A curtain wall holds one door kind: symbols stamped for the curtain-panel host.</summary>
    public static IReadOnlyList<OpeningSymbolInfo> KeepCurtainPanelDoors(IReadOnlyList<OpeningSymbolInfo> available)
    {
        ArgumentNullException.ThrowIfNull(available);
        // Unlike KeepHostCompatible there is no fallback here. Unstamped symbols are excluded, and
        // the result may be empty.
        return [.. available.Where(symbol => symbol.HostKind == "curtain_panel")];
    }

    /// <summary>Eligibility among the curtain-panel doors. When none exists, or the eligible set is held, the hold is
    /// marked as in a curtain wall.</summary>
    public static DoorEligibility EligibleInCurtainWall(
        CreateOpeningCommand command, IReadOnlyList<OpeningSymbolInfo> available)
    {
        ArgumentNullException.ThrowIfNull(command);
        var ranked = Rank(command, KeepCurtainPanelDoors(available));
        // Eligible raises no hold for an empty list, so the hold is built here with no refused
        // symbol.
        if (ranked.Count == 0)
            return new DoorEligibility(ranked, new DoorHold(
                DoorFamilyRequirement.For(command) ?? DoorFamilyRequirement.KindOnly(command),
                RefusedNamed: null, InCurtainWall: true));

        var eligibility = Eligible(command, ranked);
        // Only a hold gets the curtain-wall flag; the candidates pass through unchanged.
        return eligibility.Held is { } hold ? eligibility with { Held = hold with { InCurtainWall = true } } : eligibility;
    }

    /// <summary>Where a door in a curtain wall is sent: a panel swap when the cell has eligible candidates, a wall
    /// door when only the wall has, otherwise a hold.</summary>
    public static CurtainWallDoorRoute RouteInCurtainWall(DoorEligibility inCell, DoorEligibility asWallDoor)
        => inCell.Held is null && inCell.Candidates.Count > 0 ? CurtainWallDoorRoute.PanelSwap
            : asWallDoor.Held is null && asWallDoor.Candidates.Count > 0 ? CurtainWallDoorRoute.WallDoor
            : CurtainWallDoorRoute.Hold;

    /// <summary>A window admits any symbol; a door admits a symbol of the requested kind.</summary>
    public static bool AdmitsKind(CreateOpeningCommand command, OpeningSymbolInfo candidate)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(candidate);
        var authored = AuthoredIdentity(command);
        return command.IsWindow || AdmitsKind(command.DoorKind, authored.Family, authored.Type, candidate);
    }

    /// <summary>A stamped kind equal to the demand admits. A symbol with no known kind is admitted only when it is the
    /// family and type the request named.</summary>
    public static bool AdmitsKind(string? requestedKind, string namedFamily, string namedType, OpeningSymbolInfo candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // The named-symbol fallback applies only to a symbol whose Kind is not known. A symbol of
        // another known kind is refused even when it is the one named.
        return DoorKinds.Of(candidate) == requestedKind
            || (!DoorKinds.IsKnown(candidate.Kind) && IsNamedByDesign(candidate, namedFamily, namedType));
    }

    /// <summary>The <c>kind</c> a placed symbol stamps onto the instance: nothing for a window or for a symbol that does
    /// not admit the requested kind.</summary>
    public static string? KindTokenToWrite(CreateOpeningCommand command, OpeningSymbolInfo placed,
        string? typeToken, string? instanceToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(placed);
        // A window, or a door symbol that does not admit the requested kind, gets no kind token.
        return command.IsWindow || !AdmitsKind(command, placed)
            ? null
            : DoorKinds.InstanceTokenToWrite(command.DoorKind, typeToken, instanceToken, placed.FamilyName, placed.Name);
    }

    /// <summary>What a placed door's native operation is told. <see cref="NativeDoorOperationWrite.Write"/> when the
    /// declared operation and leaf count match the request; <see cref="NativeDoorOperationWrite.LeaveToExporter"/> when
    /// they are unstated and either nothing is demanded of the family or the placed symbol is the one named;
    /// otherwise <see cref="NativeDoorOperationWrite.Refuse"/>.</summary>
    public static NativeDoorOperationWrite NativeOperationWrite(
        CreateOpeningCommand door, string? declaredOperation, int? declaredPanelCount, OpeningSymbolInfo placed)
    {
        ArgumentNullException.ThrowIfNull(door);
        ArgumentNullException.ThrowIfNull(placed);
        switch (FitDoor(door.Operation, door.PanelCount, declaredOperation, declaredPanelCount))
        {
            case OperationFit.Match:
                return NativeDoorOperationWrite.Write;
            // Unstated passes here only when nothing is demanded of the family or the placed
            // symbol is the one named. For any other symbol it falls to Refuse, as a contradiction
            // always does.
            case OperationFit.Unstated when DoorFamilyRequirement.For(door) is not { } demand || demand.IsNamedByDsl(placed):
                return NativeDoorOperationWrite.LeaveToExporter;
            default:
                return NativeDoorOperationWrite.Refuse;
        }
    }

    /// <summary>True when a declared panel count states the wanted leaf form: more than one leaf for a multi-leaf
    /// demand, exactly one otherwise. A missing or zero count states nothing.</summary>
    public static bool DeclaresLeafForm(int? declared, bool multiLeaf)
        => declared is { } count && count > 0 && (count > 1) == multiLeaf;

    /// <summary>The ranked candidates that admit the requested kind and satisfy the family requirement. When none does,
    /// the result is held, reporting the symbol the request named if it is in the library.</summary>
    public static DoorEligibility Eligible(CreateOpeningCommand command, IReadOnlyList<OpeningSymbolInfo> ranked)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(ranked);
        // Windows are never held and keep the ranked list as it is.
        if (command.IsWindow)
            return new DoorEligibility(ranked, null);

        var operation = DoorFamilyRequirement.For(command);
        // A null requirement means only the kind is checked.
        var eligible = ranked.Where(candidate => AdmitsKind(command, candidate) && (operation is null || operation.Accepts(candidate))).ToList();
        // An empty ranked list yields no hold, which is why EligibleInCurtainWall builds its own
        // hold for that case.
        if (eligible.Count > 0 || ranked.Count == 0)
            return new DoorEligibility(eligible, null);

        var requirement = operation ?? DoorFamilyRequirement.KindOnly(command);
        // The exact named type is reported first, then any type of the named family. With no named
        // family both lookups find nothing and RefusedNamed is null.
        var refusedNamed = ranked.FirstOrDefault(requirement.IsNamedByDsl)
            ?? ranked.FirstOrDefault(candidate => IsNamedByDesign(candidate, requirement.Family, string.Empty));
        return new DoorEligibility(eligible, new DoorHold(requirement, refusedNamed));
    }

    /// <summary>One request to a door family: the named family and type, the operation, and the leaf form.</summary>
    public sealed record DoorFamilyRequirement(
        string Family,
        string TypeName,
        string Operation,
        int PanelCount,
        bool? MultiLeaf,
        string Kind = "door")
    {
        /// <summary>The single mechanism the request names, or empty when it wants any door.</summary>
        public string Mechanism => MechanismOf(Operation);

        /// <summary>The tokens for the wanted leaf form, or none when the request demands no operation or its mechanism
        /// has no tokens.</summary>
        public IReadOnlyList<string> AcceptedTokens =>
            DemandsOperation && (Mechanism.Length == 0 || HasToken(Mechanism))
                ? DoorOperationToken.TokensFor(Mechanism, MultiLeaf) : [];

        /// <summary>
        /// A single-leaf swinging request demands nothing, so AcceptedTokens is empty for it.
        /// </summary>
        public bool DemandsOperation => MultiLeaf == true || DemandsMechanism(Operation);

        /// <summary>True when the request names a door mechanism other than <c>swinging</c>, the default an unnamed
        /// door already gets.</summary>
        public static bool DemandsMechanism(string? operation)
        {
            var mechanism = MechanismOf(operation);
            // The comparison is ordinal, so only the exact token swinging is exempt.
            return mechanism.Length > 0 && mechanism != "swinging";
        }

        /// <summary>
        /// Mechanism is empty whenever the operation names none, so callers test Length rather than
        /// null.
        /// </summary>
        private static string MechanismOf(string? operation) => DoorPanelOperations.NamesAMechanism(operation) ? operation! : string.Empty;

        private static bool HasToken(string mechanism) => mechanism.Length > 0 && DoorOperationToken.TokensFor(mechanism, null).Count > 0;

        /// <summary>Null when the opening is not a door, or asks nothing of the family: a swinging door with
        /// one panel is what every door family authors, so such a request holds no family accountable.</summary>
        public static DoorFamilyRequirement? For(CreateOpeningCommand door)
        {
            ArgumentNullException.ThrowIfNull(door);
            if (door.IsWindow)
                return null;
            var mechanism = MechanismOf(door.Operation);
            // A mechanism that has tokens but none for a multi-leaf form leaves the leaf form of a
            // multi-panel request open.
            var noMultiLeafToken = HasToken(mechanism) && DoorOperationToken.TokensFor(mechanism, true).Count == 0;
            // Zero, one or a negative panel count means a single leaf. For two or more panels, the
            // leaf form is left open (null) only when the mechanism has tokens but none for
            // multiple leaves. No mechanism, or one without tokens, gives true.
            bool? multiLeaf = door.PanelCount <= 1 ? false : noMultiLeafToken ? null : true;
            // A single-leaf swinging door, or a single-leaf door naming no mechanism, yields no
            // requirement. A single-leaf door naming any other mechanism still yields one, with
            // MultiLeaf false.
            if (!DemandsMechanism(door.Operation) && multiLeaf != true)
                return null;
            var authored = AuthoredIdentity(door);
            return new DoorFamilyRequirement(authored.Family, authored.Type, door.Operation, door.PanelCount, multiLeaf, door.DoorKind);
        }

        /// <summary>The family-and-kind demand an operationless request still earns.</summary>
        public static DoorFamilyRequirement KindOnly(CreateOpeningCommand door)
        {
            ArgumentNullException.ThrowIfNull(door);
            var authored = AuthoredIdentity(door);
            return new DoorFamilyRequirement(authored.Family, authored.Type, door.Operation, door.PanelCount, MultiLeaf: null, door.DoorKind);
        }

        /// <summary>True when the candidate's stated mechanism matches and, for a stated leaf form, its declared panel
        /// count states that form — or when the candidate is the named symbol and contradicts nothing.</summary>
        public bool Accepts(OpeningSymbolInfo candidate)
        {
            ArgumentNullException.ThrowIfNull(candidate);
            var stated = DoorFamilyName.Stated(candidate);
            // With no mechanism demanded, FitOperation returns Match, so only the leaf form is
            // checked. The named-symbol path checks the symbol's own Operation and PanelCount
            // rather than what Stated reports.
            return (FitOperation(Mechanism, stated.Mechanism) == OperationFit.Match
                    && (MultiLeaf is not { } multiLeaf
                        || OpeningSymbolSelection.DeclaresLeafForm(stated.PanelCount, multiLeaf)))
                || IsNamedAndUndeclared(candidate);
        }

        /// <summary>True when the request names <paramref name="candidate"/>, and the candidate neither states an
        /// operation nor declares a leaf form that contradicts the request.</summary>
        public bool IsNamedAndUndeclared(OpeningSymbolInfo candidate)
        {
            ArgumentNullException.ThrowIfNull(candidate);
            // A leaf form contradicts only when the symbol declares a positive panel count stating
            // the other form. A missing or zero count never contradicts.
            var contradictsLeafForm = MultiLeaf is { } multiLeaf && candidate.PanelCount is > 0 and var panels && !DeclaresLeafForm(panels, multiLeaf);
            return IsNamedByDsl(candidate) && FitOperation(Mechanism, candidate.Operation) != OperationFit.Contradicts && !contradictsLeafForm;
        }

        /// <summary>Whether the candidate is the family and type the request names.</summary>
        public bool IsNamedByDsl(OpeningSymbolInfo candidate)
            => OpeningSymbolSelection.IsNamedByDesign(candidate, Family, TypeName);
    }

    /// <summary><see cref="DoorEligibility.Held"/>'s contents: the requirement the library did not meet and, when the
    /// named symbol is in the library, that symbol — for the report.</summary>
    public sealed record DoorHold(
        DoorFamilyRequirement Requirement,
        OpeningSymbolInfo? RefusedNamed,
        bool InCurtainWall = false);

    /// <summary>What may still carry a door whose family is demanded, and, when nothing may, why it is held.</summary>
    public readonly record struct DoorEligibility(IReadOnlyList<OpeningSymbolInfo> Candidates, DoorHold? Held);

    public enum NativeDoorOperationWrite
    {
        /// <summary>The placed symbol matches the request, so the requested operation is written.</summary>
        Write,
        /// <summary>The symbol states nothing contradicting the request, so the exporter derives the operation itself.</summary>
        LeaveToExporter,
        /// <summary>Nothing proves the door's shape, so no operation is written.</summary>
        Refuse,
    }

    /// <summary>Whether the placed symbol's authored identity is the one the DSL named: its family name, and that type
    /// or a minted derivative of it.</summary>
    public static bool IdentityHonored(OpeningSymbolInfo chosen, string authoredFamily, string authoredType)
    {
        ArgumentNullException.ThrowIfNull(chosen);
        // A blank family or type never honours, even when the symbol matches the other part.
        if (string.IsNullOrWhiteSpace(authoredFamily) || string.IsNullOrWhiteSpace(authoredType))
            return false;
        if (chosen.FamilyName != authoredFamily)
            return false;
        // A minted symbol honours the type it was derived from, judged by its base type name. The
        // family must still match exactly.
        return chosen.Name == authoredType
            || (chosen.MintedByFennoRa && SymbolTypeMint.BaseTypeName(chosen.Name) == authoredType);
    }

    /// <summary>Whether the candidate is the authored family and type, or, when no type is given, the authored family.</summary>
    public static bool IsNamedByDesign(OpeningSymbolInfo candidate, string authoredFamily, string authoredType)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // With a type given, family and type must both match through IdentityHonored. Without a
        // type the family alone decides, and with neither nothing counts as named.
        if (!string.IsNullOrWhiteSpace(authoredType))
            return IdentityHonored(candidate, authoredFamily, authoredType);
        return !string.IsNullOrWhiteSpace(authoredFamily) && candidate.FamilyName == authoredFamily;
    }

    /// <summary>Whether the DSL supplied a family and type at all (<see cref="Authored"/>), and whether the placed
    /// symbol honours them (<see cref="Honored"/>).</summary>
    public readonly record struct IdentityDecision(bool Authored, bool Honored)
    {
        /// <summary>True when the DSL named a family and type but the placed symbol is not it.</summary>
        public bool Substituted => Authored && !Honored;
    }

    /// <summary>Whether the request supplied a family and type at all, and whether the placed symbol honours them.</summary>
    public static IdentityDecision DecideIdentity(
        CreateOpeningCommand command, OpeningSymbolInfo identitySource, OpeningSymbolInfo placed, bool authoredTypeLoaded)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(placed);
        var authored = AuthoredIdentity(command);
        // Authored needs both the family and the type to be non-empty.
        var hasAuthored = authored.Family.Length > 0 && authored.Type.Length > 0;
        return new IdentityDecision(
            hasAuthored,
            Honored: IdentityHonored(identitySource, authored.Family, authored.Type)
                || HonorsAnUnloadedAuthoredType(placed, command, authoredTypeLoaded));
    }

    /// <summary>When the authored type is not loaded, a minted symbol of the authored family counts as honoured only
    /// at exactly the requested size.</summary>
    public static bool HonorsAnUnloadedAuthoredType(OpeningSymbolInfo placed, CreateOpeningCommand command, bool authoredTypeLoaded)
    {
        if (!authoredTypeLoaded && placed.MintedByFennoRa)
        {
            var authored = AuthoredIdentity(command).Family;
            if (authored is { Length: > 0 } && placed.FamilyName == authored)
                return IsExactSize(placed, command.WidthMeters, command.HeightMeters);
        }
        return false;
    }

    /// <summary>The authored identity as a tuple, normalised to empty strings.</summary>
    public static (string Family, string Type) AuthoredIdentity(CreateOpeningCommand command)
    {
        // Nulls become empty strings so that callers can test Length, as DecideIdentity and
        // AuthoredTypeLoaded do.
        var family = LibraryFamilyLoading.AuthoredFamily(command) ?? string.Empty;
        var type = LibraryFamilyLoading.AuthoredType(command) ?? string.Empty;
        return (family, type);
    }

    /// <summary>Whether the request names both a family and a type, and that type is loaded.</summary>
    public static bool AuthoredTypeLoaded(CreateOpeningCommand command, Func<string, string, bool> isLoaded)
    {
        ArgumentNullException.ThrowIfNull(isLoaded);
        var authored = AuthoredIdentity(command);
        // isLoaded is called only when both a family and a type are present.
        return authored.Family.Length > 0 && authored.Type.Length > 0
            && isLoaded(authored.Family, authored.Type);
    }

    public static IReadOnlyList<OpeningSymbolInfo> Rank(CreateOpeningCommand command, IReadOnlyList<OpeningSymbolInfo> available)
    {
        var authored = AuthoredIdentity(command);
        // For a window the operation is empty and the panel count zero, so every fit ties and
        // ranking falls to identity, then size.
        return Rank(authored.Family, authored.Type, command.WidthMeters, command.HeightMeters, available, RequestedOperation(command), RequestedPanelCount(command));
    }

    public static IReadOnlyList<OpeningSymbolInfo> MintCandidates(CreateOpeningCommand command, IReadOnlyList<OpeningSymbolInfo> ranked)
        => MintCandidates(ranked, AuthoredIdentity(command).Family, command.WidthMeters, command.HeightMeters, RequestedOperation(command), RequestedPanelCount(command));

    /// <summary>The operation a door's request carries, or empty for a window.</summary>
    public static string RequestedOperation(CreateOpeningCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        return command.IsWindow ? string.Empty : command.Operation;
    }

    private static int RequestedPanelCount(CreateOpeningCommand command)
        => command.IsWindow ? 0 : command.PanelCount;

    /// <summary>
    /// Unlike IsExactSize, no dimension is skipped, and a missing symbol dimension counts as zero.
    /// A 0.9 × 2.1 request scores 3.0 against an undimensioned symbol and about 0.2 against a 1.0 ×
    /// 2.0 one.
    /// </summary>
    internal static double SizeDistance(OpeningSymbolInfo symbol, double widthMeters, double heightMeters)
        => Math.Abs((symbol.WidthMeters ?? 0) - widthMeters) + Math.Abs((symbol.HeightMeters ?? 0) - heightMeters);
}
