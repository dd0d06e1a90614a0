using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using Serilog;

namespace RevitAddin;

/// <summary>The forward-apply railing-type SEAM over the fitted palette: finds the document's
/// `RailingType`s, resolves a railing's type by name (the <see cref="StairRailingPlanner.TypeFinding"/>
/// verdict), and, when the core choice carries a <see cref="RailingTypeCopy"/>, MINTS the type by
/// Duplicate+edit so the declared top-rail height is exact. Failure ladder: copy refused (deleted,
/// remembered as refused) → nearest type by name.</summary>
/// <remarks>Revit-API only — no Autodesk.Revit.UI, no WPF, no file I/O, and NO verdict logic: the
/// core choice decides whether a copy is wanted. A copy whose applied height does not read back as
/// declared is REFUSED — deleted, the railing placed on its nearest existing type. A declared
/// baluster spacing that does not read back is logged; the copy is kept.</remarks>
internal sealed class RevitRailingTypes
{
    private readonly FamilyLibrary _library;
    private readonly IReadOnlyDictionary<string, RailingType> _byName;
    private readonly bool _mintsInInches;
    private readonly ISet<string> _refusedCopies;
    // Types minted by this reader, reused by name instead of minting the same copy again.
    private readonly Dictionary<string, RailingType> _mintedHere = new(StringComparer.OrdinalIgnoreCase);

    private RevitRailingTypes(
        FamilyLibrary library,
        IReadOnlyDictionary<string, RailingType> byName,
        bool mintsInInches,
        ISet<string> refusedCopies) { _library = library; _byName = byName; _mintsInInches = mintsInInches; _refusedCopies = refusedCopies; }

    public static RevitRailingTypes Read(Document doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        // Name-first, first wins, case-insensitive.
        var byName = new Dictionary<string, RailingType>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in new FilteredElementCollector(doc).OfClass(typeof(RailingType)).Cast<RailingType>())
        {
            // When two types share a name ignoring case, the one the collector yields first is
            // kept.
            byName.TryAdd(t.Name, t);
        }

        return new RevitRailingTypes(
            RevitFamilyLibraryReader.ReadRailingTypes(doc),
            byName,
            RevitProjectUnitsReader.MintsInInches(doc),
            RevitCreatorSupport.RefusedRailingCopiesOf(doc));
    }

    /// <summary>Pure choice — no mint: the existing type the core pick names, and its finding. A
    /// pick that does not resolve in the document yields no type and no pick-based finding.</summary>
    public (RailingType? Type, InapplicableIntent? Finding) Resolve(CreateRailingCommand rail)
    {
        return Existing(rail, Choose(rail).Pick);
    }

    /// <summary>What <see cref="ResolveMintingCopy"/> would place BY NAME without minting: the
    /// copy's name when a copy is chosen, otherwise the resolved existing type's name, and the
    /// existing type's finding.</summary>
    public (string? FoundName, InapplicableIntent? Finding) Design(CreateRailingCommand rail)
    {
        var choice = Choose(rail);
        var (type, finding) = Existing(rail, choice.Pick);
        return (choice.Copy?.Name ?? type?.Name, finding);
    }

    /// <summary>The realization SEAM the creator drives per rail: mints the chosen copy by
    /// Duplicate+named+edit (or reuses one this reader already minted), and reports it with its
    /// read-back top-rail height. A copy that cannot be minted, or whose base type the document
    /// does not hold, is remembered as refused and the placement rides the nearest existing type.
    /// The third member tells whether a minted type was returned.</summary>
    public (RailingType? Type, InapplicableIntent? Finding, bool Minted) ResolveMintingCopy(
        CreateRailingCommand rail, ILogger log)
    {
        ArgumentNullException.ThrowIfNull(log);
        var choice = Choose(rail);
        var copy = choice.Copy;
        if (copy is not null
            && _byName.GetValueOrDefault(copy.BaseTypeName) is { } baseType
            && (_mintedHere.GetValueOrDefault(copy.Name)
                ?? TryMint(baseType, copy, rail.SourceName, log)) is { } minted)
        {
            _mintedHere[copy.Name] = minted;
            var mintedPick = new RailingTypePick(
                minted.Name, RevitFamilyParams.TopRailHeightFeet(minted) is { } top ? RevitFamilyParams.ToMeters(top) : null)
            {
                // The declared-type-unavailable flag is carried over, so the minted pick still
                // reports it.
                DeclaredTypeUnavailable = choice.Pick?.DeclaredTypeUnavailable is true,
            };
            return (minted, StairRailingPlanner.TypeFinding(rail, mintedPick), true);
        }

        // This is reached when no copy was chosen, when the copy's base type is not in the
        // document, or when minting failed.
        if (copy is not null)
        {
            // A refusal is sticky: later choices drop this copy and take the nearest type instead.
            _refusedCopies.Add(copy.Name);
        }

        var (type, finding) = Existing(rail, choice.Pick);
        return (type, finding, false);
    }

    // The core choice, resolvable names being those with a top-rail type assigned; a copy that was
    // refused earlier is no copy at all.
    private RailingTypeChoice Choose(CreateRailingCommand rail)
    {
        ArgumentNullException.ThrowIfNull(rail);
        var plan = RailingPlan.ForCommand(rail);
        var choice = RailingTypeMint.Choose(
            _library,
            plan,
            _mintsInInches,
            name =>
            {
                // Resolvable means a top-rail type is assigned.
                var found = _byName.GetValueOrDefault(name);
                // Names whose type has no top-rail type assigned count as unresolvable to the core
                // choice.
                return found is not null && found.TopRailType != ElementId.InvalidElementId;
            });
        // A copy refused earlier falls back to the choice's existing pick.
        return choice.Copy is not null && _refusedCopies.Contains(choice.Copy.Name)
            ? choice with { Copy = null }
            : choice;
    }

    // The existing type a pick names, and its finding; an unresolved pick counts as no pick.
    private (RailingType? Type, InapplicableIntent? Finding) Existing(CreateRailingCommand rail, RailingTypePick? pick)
    {
        var type = pick is null ? null : _byName.GetValueOrDefault(pick.TypeName);
        // A pick whose name is not in the document is passed on as null, so no finding is based on
        // it.
        return (type, StairRailingPlanner.TypeFinding(rail, type is null ? null : pick));
    }

    /// <summary>Duplicates the base type under the copy's name, applies the declared top-rail height
    /// and verifies it reads back; then applies a declared baluster spacing and stamps the type as
    /// minted. A copy that fails is deleted and <c>null</c> returned.</summary>
    private static RailingType? TryMint(RailingType baseType, RailingTypeCopy copy, string railName, ILogger log)
    {
        RailingType? minted = null;
        try
        {
            // Duplicate is reached through ElementType, and its result is cast back to
            // RailingType. If Duplicate itself throws, minted stays null and there is nothing to
            // delete.
            minted = (RailingType)((ElementType)baseType).Duplicate(copy.Name);
            minted.TopRailHeight = RevitCreatorSupport.Feet(copy.HeightMeters);
            // A height that cannot be read back counts the same as a mismatch, and the copy is
            // refused.
            if (RevitFamilyParams.TopRailHeightFeet(minted) is { } read
                && !StairRailingPlanner.HeightMismatch(RevitFamilyParams.ToMeters(read), copy.HeightMeters))
            {
                // Baluster spacing rides the copy only when one was declared.
                if (copy.BalusterSpacingMeters is { } spacing && spacing > 0)
                {
                    // Spacing failures are caught and logged inside ApplyBalusterSpacing, so they
                    // never refuse a copy whose height took.
                    ApplyBalusterSpacing(minted, spacing, copy.Name, baseType.Name, railName, log);
                }

                RevitMintedTypeStamp.Mark(minted);
                log.Debug("forward apply: minted railing type {Name} from {Base} at {Height} m for {Rail}",
                    copy.Name, baseType.Name, copy.HeightMeters, railName);
                return minted;
            }

            log.Warning(
                "forward apply: railing type copy {Name} of {Base} did not take height {Height} m; railing {Rail} keeps the nearest type",
                copy.Name, baseType.Name, copy.HeightMeters, railName);
        }
        catch (Exception ex)
        {
            log.Warning(ex,
                "forward apply: could not mint railing type {Name} from {Base}; railing {Rail} keeps the nearest type",
                copy.Name, baseType.Name, railName);
        }

        // This is reached on any refusal or exception after Duplicate succeeded, so no half-made
        // copy is left behind.
        DeleteStrayCopy(minted, log);
        return null;
    }

    // The copy's declared baluster spacing, applied to every baluster in the pattern and confirmed
    // by read-back; a spacing that does not read back is logged.
    private static void ApplyBalusterSpacing(
        RailingType minted, double spacingMeters, string copyName, string baseTypeName, string railName, ILogger log)
    {
        try
        {
            var pattern = minted.BalusterPlacement?.BalusterPattern;
            var count = pattern?.GetBalusterCount() ?? 0;
            if (pattern is null || count <= 0)
            {
                log.Warning(
                    "forward apply: railing type copy {Name} of {Base} has no balusters in BalusterPattern; railing {Rail} keeps the existing pattern",
                    copyName, baseTypeName, railName);
                return;
            }

            var perBaluster = RevitCreatorSupport.Feet(spacingMeters);
            // Every baluster gets the same distance, so the whole pattern repeats at the declared
            // spacing.
            for (var index = 0; index < count; index++)
            {
                pattern.GetBaluster(index).DistanceFromPreviousOrSpace = perBaluster;
            }

            // The pattern is re-read from the type instead of using the local reference, and
            // spacing is compared with the same tolerance used for height.
            if (!BalusterSpacingMatches(minted.BalusterPlacement?.BalusterPattern, count, spacingMeters))
            {
                log.Warning(
                    "forward apply: railing type copy {Name} of {Base} did not take baluster spacing {Spacing} m; railing {Rail} keeps the existing pattern",
                    copyName, baseTypeName, spacingMeters, railName);
            }
        }
        catch (Exception ex)
        {
            log.Warning(ex,
                "forward apply: could not set baluster spacing {Spacing} m on railing type {Name} of {Base}; railing {Rail} keeps the existing pattern",
                spacingMeters, copyName, baseTypeName, railName);
        }
    }

    // The whole pattern at the declared spacing within the band — every member counts.
    private static bool BalusterSpacingMatches(BalusterPattern? pattern, int expectedCount, double spacingMeters)
        => pattern is not null
           && pattern.GetBalusterCount() == expectedCount
           && Enumerable.Range(0, expectedCount).All(index =>
               !StairRailingPlanner.HeightMismatch(
                   RevitFamilyParams.ToMeters(pattern.GetBaluster(index).DistanceFromPreviousOrSpace),
                   spacingMeters));

    /// <summary>Deletes a minted copy that never placed a railing — deleting a type no instance
    /// references is safe; a deletion the document refuses leaves a harmless stray type behind.</summary>
    private static void DeleteStrayCopy(RailingType? minted, ILogger log)
    {
        if (minted is null)
        {
            return;
        }

        try
        {
            minted.Document.Delete(minted.Id);
        }
        catch (Exception ex)
        {
            log.Error(ex, "forward apply: could not delete the stray railing type copy {Name}; it remains in the document — delete it by hand", minted.Name);
        }
    }

    /// <summary>The document's wall-flush handrail type — the library's wall-flush handrail pick
    /// resolved by name — or `null` when there is no pick or the document does not hold it.</summary>
    public RailingType? WallFlushHandrail()
    {
        var pick = StairRailingPlanner.PickWallFlushHandrail(_library);
        return pick is null ? null : _byName.GetValueOrDefault(pick.TypeName);
    }

    /// <summary>Reports the resolve verdict to the sink: a finding is reported as such, a clean
    /// resolve as clean for the rail's type. Null sink = no observer.</summary>
    public static void Report(IInapplicableIntentSink? sink, string railName, InapplicableIntent? finding)
    {
        if (finding is not null)
        {
            // With a null sink, neither the finding nor the clean report goes anywhere.
            sink?.Report(finding);
        }
        else
        {
            sink?.ReportClean(railName, "type");
        }
    }
}
