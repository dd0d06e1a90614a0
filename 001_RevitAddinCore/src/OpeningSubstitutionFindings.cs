namespace RevitAddin.Core;

/// <summary>
/// Reports the advisories raised when the door or window type placed for an authored opening differs
/// from what the design asked for: its family/type identity, its size, and for doors its operation,
/// leaf count and kind.
/// </summary>
/// <remarks>
/// <para>A property the placed type does not express is reported as a finding rather than corrected;
/// the placed type is left as it stands.</para>
/// <para>Kept on its own type so the planner methods that need no Revit document stay testable
/// without a Revit host.</para>
/// </remarks>
public static class OpeningSubstitutionFindings
{
    /// <summary>The capability column for a door's native operation mechanism.</summary>
    public const string HeldDoorField = "family_operation";

    /// <summary>Family names shown in the held-door cause before the list is elided as "and n more".
    /// One door in a façade must not print forty candidate family names.</summary>
    public const int HeldDoorNamesShown = 10;

    /// <summary>The column for the door kind of the placed family.</summary>
    public const string KindField = "family_type_kind";

    /// <summary>
    /// Reports the placed symbol against the authored opening, using the placed symbol as its own
    /// identity source.
    /// </summary>
    public static void Report(IInapplicableIntentSink sink, CreateOpeningCommand command, OpeningSymbolInfo placed)
    {
        // The single-symbol form treats the placed symbol as its own identity source and the
        // authored type as loaded. It also leaves sizeFromHost false, so the size clause is still
        // judged against the placed symbol.
        Report(sink, command, placed, placed, authoredTypeLoaded: true);
    }

    /// <summary>The identity-aware form: <paramref name="identitySource"/> is the symbol carrying the
    /// AUTHORED family/type names, which is NOT always the one reported against in
    /// <paramref name="placed"/>.</summary>
    /// <param name="sizeFromHost">
    /// True when the emitted opening CARRIES its own explicit size from the DSL, so the placed
    /// symbol's native dimensions no longer govern the realised size and the size clause is reported
    /// clean. Defaults to <see langword="false"/>.
    /// </param>
    public static void Report(IInapplicableIntentSink sink, CreateOpeningCommand command, OpeningSymbolInfo identitySource, OpeningSymbolInfo placed, bool authoredTypeLoaded, bool sizeFromHost = false)
    {
        // Only doors get the operation, leaf-count and kind checks, and those run before the
        // identity and size clauses. Windows go straight to identity and size.
        if (!command.IsWindow)
        {
            ReportDoorCapabilities(sink, command, identitySource, placed);
            ReportKind(sink, command, placed);
        }

        var exactSize = OpeningSymbolSelection.IsExactSize(placed, command.WidthMeters, command.HeightMeters);
        var identity = OpeningSymbolSelection.DecideIdentity(command, identitySource, placed, authoredTypeLoaded);
        var kind = command.IsWindow ? "window" : "door";
        var placedName = placed.FamilyName + ":" + placed.Name;
        // The tolerance prints in millimetres to one decimal. For example, a tolerance of 0.0025 m
        // reads "2.5 mm".
        var tolerance = $"{TypeCatalog.DimensionToleranceMeters * 1000:F1} mm";

        // A substituted type is not judged on size. Identity is reported and the size clause is
        // marked clean, so a door already flagged as the wrong family does not also get a size
        // advisory measured against that wrong family.
        if (identity.Substituted)
        {
            sink?.Report(new InapplicableIntent(
                command.SourceName,
                "family_type_identity",
                $"{kind} family '{command.Family}' type '{command.TypeName}'",
                $"'{placedName}' (placed {kind} type)",
                $"the authored {kind} family '{command.Family}' / type '{command.TypeName}' was not the one " +
                $"placed (the requested family/type was unavailable or could not be placed), so Lanlafen AI placed " +
                $"'{placedName}' instead. Load the authored family/type and Lanlafen AI will " +
                "re-place it automatically."));
            sink?.ReportClean(command.SourceName, "family_type_size");
            return;
        }

        // Identity is marked clean before any size decision, so every path that gets past the
        // substitution check emits exactly one identity row and one size row.
        sink?.ReportClean(command.SourceName, "family_type_identity");

        // Explicit DSL size governs the realised opening, so the type's native dimensions cannot
        // disagree with it.
        if (exactSize || sizeFromHost)
        {
            sink?.ReportClean(command.SourceName, "family_type_size");
            return;
        }

        // The dimension clause fires on WHETHER THE TYPE'S DIMENSIONS MATCH THE SIZE — a question
        // about the symbol alone. A type whose size disagrees with the authored size is reported
        // whether or not the identity fallback honoured the family/type names; otherwise a perfectly
        // named type carrying the wrong size says nothing.
        var wanted = DimensionText.Authored(command.WidthMeters, command.HeightMeters);
        string cause;
        // A type with no reported width or height gets its own cause. The measured-dimension
        // wording would otherwise print a comparison against nothing.
        if (DimensionText.NothingMeasured(placed.WidthMeters, placed.HeightMeters))
        {
            cause = $"the authored {kind} type '{placedName}' WAS placed, but Revit reports no width or height " +
                $"for it, so Lanlafen AI cannot confirm it carries the DSL's {wanted}. Specify a {kind} " +
                "type whose dimensions Revit reports, or drop the DSL width/height and let the type govern the size.";
        }
        else
        {
            cause = $"the authored {kind} type '{placedName}' WAS placed, but its real dimensions " +
                $"({DimensionText.Measured(placed.WidthMeters, placed.HeightMeters)}) differ from the DSL's {wanted} by more than {tolerance} — the DSL " +
                "size disagrees with the type it specifies. Update the DSL width/height to the type's real dimensions, or specify a type that matches the DSL size.";
        }

        string honoured, closest, fix;
        // When the identity fallback did not honour the names, the row describes the requested
        // size rather than the authored family/type. The fix text then comes from the nearest-type
        // wording, and the cause built above goes unused.
        if (!identity.Honored)
        {
            var requestedSize = "a " + kind + " type sized " + wanted;
            fix = $"no loaded {kind} type matches the requested size within {tolerance}, so Lanlafen AI placed " +
                $"the nearest available type ('{placedName}'). Load a {kind} " +
                $"family/type at {wanted} and re-apply for an exact match.";
            closest = fix;
            honoured = requestedSize;
        }
        else
        {
            honoured = $"{kind} '{command.Family}:{command.TypeName}' at {wanted}";
            fix = cause;
            closest = fix;
        }

        sink?.Report(new InapplicableIntent(
            command.SourceName,
            "family_type_size",
            honoured,
            $"'{placedName}' (placed {kind} type)",
            closest));
    }

    /// <summary>The source label of a held-door row: the requirement, as readably as it can be said,
    /// extended with which named family was refused WHEN there was one.</summary>
    public static string HeldDoorCause(OpeningSymbolSelection.DoorHold hold)
    {
        ArgumentNullException.ThrowIfNull(hold);
        var needs = Describe(hold.Requirement) + (hold.InCurtainWall ? " in a curtain wall" : string.Empty);
        var refused = hold.RefusedNamed;
        return refused is null
            ? "doors: " + needs
            : $"doors: {needs} (family '{refused.FamilyName}')";
    }

    /// <summary>The held-door advisory for doors the library cannot place faithfully.</summary>
    /// <remarks>
    /// The door names are listed in ordinal order and elided after <see cref="HeldDoorNamesShown"/>.
    /// </remarks>
    public static InapplicableIntent NoMatchingDoorFamily(IReadOnlyCollection<string> doorNames, OpeningSymbolSelection.DoorHold hold)
    {
        ArgumentNullException.ThrowIfNull(doorNames);
        ArgumentNullException.ThrowIfNull(hold);
        if (doorNames.Count == 0)
        {
            throw new ArgumentException("a held-door row needs at least one door", nameof(doorNames));
        }

        var requirement = hold.Requirement;
        var need = Describe(requirement);
        // Empty lists throw above, so "several" means two or more names.
        var several = doorNames.Count != 1;
        // The gate test is an ordinal comparison with the lowercase "gate".
        var gate = requirement.Kind == "gate";
        var doors = gate ? (several ? "these gates" : "this gate") : (several ? "these doors" : "this door");

        string unmet;
        string fix;
        var refused = hold.RefusedNamed;
        // Branch order matters. A requirement with no accepted tokens wins even when a family was
        // refused, because naming a different family is then the only possible fix.
        if (requirement.DemandsOperation && requirement.AcceptedTokens.Count == 0)
        {
            // No family can declare a requirement Revit's metadata has no vocabulary for, so
            // "load one that declares it" would send the user to a file that cannot exist.
            unmet = "Revit has no family setting that marks a family as a " + need + ", so Lanlafen AI cannot choose one by itself";
            fix = $"To fix: name the loaded door family to use for {doors} in the design.";
        }
        else if (refused is not null)
        {
            // A family WAS named, and it is the wrong kind. Saying WHICH family was refused and what
            // it is carries the mismatch into the design.
            unmet = $"the family chosen for {doors}, '{refused.FamilyName}', is a {DeclaredKind(refused)}";
            fix = $"To fix: name a different loaded door family for {doors} in the design, or load a {need} family.";
        }
        else if (hold.InCurtainWall)
        {
            unmet = "no loaded curtain wall door family is a " + need;
            fix = $"To fix: name a loaded curtain wall door family for {doors} in the design, or load one that is a {need} " +
                "(a Doors-category family whose placement is a curtain panel, such as Door-Curtain-Wall-Single-Glass" +
                (gate ? ", with \"Gate\" in its name" : string.Empty) + ").";
        }
        else if (gate)
        {
            unmet = requirement.DemandsOperation ? "no loaded gate family is a " + need : "no loaded Doors-category family is typed or named as a gate";
            fix = $"To fix: name a loaded Doors-category family for {doors} in the design, or load a {need} family " +
                $"(a Doors-category family whose name contains \"Gate\").";
        }
        else
        {
            unmet = requirement.DemandsOperation ? "no loaded door family is a " + need : "every loaded Doors-category family is typed or named as a gate";
            fix = $"To fix: name a loaded door family for {doors} in the design, or load a {need} family.";
        }

        var cause = HeldDoorCause(hold);
        var field = HeldDoorField;

        // Unlike the per-opening rows, this row carries the cause from HeldDoorCause as its source
        // label. It also carries the "high" value and the "pick_library_family" value.
        return new InapplicableIntent(
            cause,
            field,
            $"{doorNames.Count} {need}{(several ? "s" : string.Empty)} ({NameList(doorNames)})",
            unmet,
            $"Lanlafen AI did not place {doors}: making a different door fit the opening would draw the wrong door. " +
                fix + $" Lanlafen AI places {doors} once the design names a loaded family that declares no other kind, or a {need} family is loaded." +
                AdvancedFix(requirement, need),
            "high",
            null,
            "pick_library_family");
    }

    /// <summary>The advanced path for a loaded family whose Type Properties can declare the requirement.</summary>
    private static string AdvancedFix(OpeningSymbolSelection.DoorFamilyRequirement requirement, string kind)
    {
        // At most two edits can apply: the gate predefined type and the operation tokens.
        var edits = new List<string>(2);
        if (requirement.Kind == "gate")
        {
            edits.Add($"Type IFC Predefined Type to {DoorKinds.IfcToken("gate")}");
        }

        if (requirement.AcceptedTokens.Count > 0)
        {
            edits.Add("Operation to " + string.Join(" or ", requirement.AcceptedTokens));
        }

        // With nothing to set, the whole "Advanced" sentence is omitted rather than left dangling.
        if (edits.Count == 0)
        {
            return string.Empty;
        }

        // When both edits apply they are joined with " and "; the accepted tokens are already
        // joined with " or ".
        return $" Advanced: if a loaded family already is a {kind}, set its Type Properties > {string.Join(" and ", edits)}.";
    }

    /// <summary>Lists the door names in ordinal order, eliding all past <see cref="HeldDoorNamesShown"/>
    /// as "and n more".</summary>
    private static string NameList(IReadOnlyCollection<string> doorNames)
    {
        // Ordinal sorting makes the text independent of the input order. With 14 names, the first
        // 10 in order are shown, followed by "and 4 more".
        var ordered = doorNames.Order(StringComparer.Ordinal).ToList();
        var shown = string.Join(", ", ordered.Take(HeldDoorNamesShown));

        return ordered.Count > HeldDoorNamesShown
            ? $"{shown} and {ordered.Count - HeldDoorNamesShown} more"
            : shown;
    }

    /// <summary>The kind a refused family DECLARES, in the same vocabulary as <see cref="Describe"/>,
    /// so the refusal can name the mismatch.</summary>
    /// <remarks>
    /// English words rather than a token, because the refusal is read by a person.
    /// </remarks>
    private static string DeclaredKind(OpeningSymbolInfo family)
    {
        // An operation that names no mechanism contributes no word, so the refused family is
        // described by leaves and kind alone.
        var mechanism = DoorPanelOperations.NamesAMechanism(family.Operation) ? family.Operation : string.Empty;
        // A missing or non-positive panel count says nothing about leaves. One leaf reads
        // "single", and any higher count, even 3, reads "double".
        bool? multiLeaf = family.PanelCount switch
        {
            null => null,
            < 1 => null,
            1 => false,
            _ => true,
        };

        return Description(mechanism, multiLeaf, DoorKinds.Of(family));
    }

    /// <summary>
    /// A requirement that demands no operation is described by its kind alone. No leaf or mechanism
    /// words are added.
    /// </summary>
    private static string Describe(OpeningSymbolSelection.DoorFamilyRequirement requirement) =>
        requirement.DemandsOperation
            ? Description(requirement.Mechanism, requirement.MultiLeaf, requirement.Kind)
            : requirement.Kind;

    private static string Description(string mechanism, bool? multiLeaf, string kind)
    {
        // Words are built with trailing spaces so empty parts vanish. For example, true,
        // "rollingup" and "door" give "double roll-up door", while null, "" and "gate" give
        // "gate".
        var leaves = multiLeaf switch { true => "double ", false => "single ", null => string.Empty };
        // Unlisted mechanisms are printed verbatim followed by a space.
        var mechanismLabel = mechanism switch
        {
            "" => string.Empty,
            "double_acting" => "double-acting ",
            "rollingup" => "roll-up ",
            "fixedpanel" => "fixed-panel ",
            _ => mechanism + " ",
        };

        return leaves + mechanismLabel + kind;
    }

    /// <summary>Reports a door's operation and leaf count, naming the design's family when the
    /// identity source is the family the design names.</summary>
    public static void ReportDoorCapabilities(IInapplicableIntentSink sink, CreateOpeningCommand door, OpeningSymbolInfo identitySource, OpeningSymbolInfo placed)
    {
        ArgumentNullException.ThrowIfNull(door);
        ArgumentNullException.ThrowIfNull(identitySource);

        // designNamed stays empty unless the identity source is the family the design names.
        // Downstream messages test its Length to choose the "design's choice" wording.
        var (authoredFamily, authoredType) = OpeningSymbolSelection.AuthoredIdentity(door);
        var designNamed = OpeningSymbolSelection.IsNamedByDesign(identitySource, authoredFamily, authoredType)
            ? identitySource.FamilyName
            : string.Empty;
        ReportDoorCapabilities(sink, door.SourceName, door.Operation, door.PanelCount, placed, designNamed);
    }

    /// <summary>Reports a door's requested operation and leaf count against the placed symbol.</summary>
    public static void ReportDoorCapabilities(
        IInapplicableIntentSink? sink,
        string sourceName,
        string requestedOperation,
        int requestedPanelCount,
        OpeningSymbolInfo placed,
        string designNamedFamily)
    {
        // The placed symbol is required, but the sink may be null. Every report goes through ?.
        // and is then dropped.
        ArgumentNullException.ThrowIfNull(placed);
        ReportOperation(sink, sourceName, requestedOperation, placed, designNamedFamily);
        ReportPanelCount(sink, sourceName, requestedPanelCount, placed, designNamedFamily);
    }

    private static string DesignsChoice(string designNamedFamily, string what) =>
        $"The design names '{designNamedFamily}'; its native Operation is undeclared, so the {what} is the " +
        "design's choice, not proven by the family. Inspect the family's geometry, or set its Type Properties > Operation, to confirm it.";

    private static string NamedAs(OpeningSymbolInfo placed, string what) =>
        $"'{placed.FamilyName}' is named as a door with the {what}, so Lanlafen AI chose it by its name; its native " +
        "Operation is undeclared, so the family does not prove it. Inspect the family's geometry, or set its Type Properties > Operation, to confirm it.";

    private static void ReportOperation(IInapplicableIntentSink? sink, string sourceName, string requestedOperation, OpeningSymbolInfo placed, string designNamedFamily)
    {
        var verdict = OpeningSymbolSelection.FitOperation(requestedOperation, placed.Operation);
        var placedName = placed.FamilyName + ":" + placed.Name;

        // Only a declared, conflicting operation is a contradiction. An undeclared one is reported
        // only when the requested operation demands a mechanism; anything else is clean.
        if (verdict == OperationFit.Contradicts)
        {
            sink?.Report(new InapplicableIntent(
                sourceName,
                "family_type_operation",
                $"a door that operates '{requestedOperation}'",
                $"'{placedName}' (declares '{placed.Operation}')",
                $"the DSL door operation '{requestedOperation}' is not what '{placedName}' does — Revit " +
                $"reports its Operation as '{placed.Operation}'. A door's mechanism is decided by the " +
                $"FAMILY, so Lanlafen AI cannot correct it by resizing or by setting a parameter; it placed the closest available type instead. Load a '{requestedOperation}' door " +
                "family and re-apply, or change the DSL operation to match the family you want."));
        }
        else if (verdict == OperationFit.Unstated && OpeningSymbolSelection.DoorFamilyRequirement.DemandsMechanism(requestedOperation))
        {
            sink?.Report(new InapplicableIntent(
                sourceName,
                "family_type_operation",
                $"a door that operates '{requestedOperation}'",
                $"'{placedName}' (declares no mechanism)",
                designNamedFamily.Length > 0
                    ? DesignsChoice(designNamedFamily, "'" + requestedOperation + "' mechanism")
                    : DoorFamilyName.Read(placed).Mechanism == requestedOperation
                        ? NamedAs(placed, "'" + requestedOperation + "' mechanism")
                        : "the placed family does not declare the '" + requestedOperation + "' mechanism. Inspect its geometry and operation; a resize or a metadata write does not verify them. " +
                            "Load a '" + requestedOperation + "' door family and re-apply, or change the DSL operation to match the families this project has."));
        }
        else
        {
            sink?.ReportClean(sourceName, "family_type_operation");
        }
    }

    /// <summary>Reports whether the placed family's door kind matches the kind the design requested.</summary>
    private static void ReportKind(IInapplicableIntentSink? sink, CreateOpeningCommand command, OpeningSymbolInfo placed)
    {
        var placedKind = DoorKinds.Of(placed);
        // The kinds are compared by plain string equality, so any difference in spelling or case
        // is reported as a mismatch.
        if (placedKind == command.DoorKind)
        {
            sink?.ReportClean(command.SourceName, KindField);
            return;
        }

        sink?.Report(new InapplicableIntent(
            command.SourceName,
            KindField,
            "a " + command.DoorKind,
            $"'{placed.FamilyName}:{placed.Name}' (a {placedKind} family)",
            $"The design names '{placed.FamilyName}', so Lanlafen AI placed this {command.DoorKind} on it and set its " +
                $"IFC Predefined Type to {DoorKinds.IfcToken(command.DoorKind)}. The family's geometry is the " +
                "design's choice, not proven by the family. Inspect it, or set its Type Properties > Type IFC Predefined Type to " +
                DoorKinds.IfcToken(command.DoorKind) + ", to confirm it."));
    }

    private static void ReportPanelCount(IInapplicableIntentSink? sink, string sourceName, int requestedPanelCount, OpeningSymbolInfo placed, string designNamedFamily)
    {
        var verdict = OpeningSymbolSelection.FitPanelCount(requestedPanelCount, placed.PanelCount);

        // An undeclared leaf count is flagged only when more than one leaf is requested. A
        // single-leaf request against an undeclared count is reported clean.
        if (verdict == OperationFit.Contradicts || (verdict == OperationFit.Unstated && requestedPanelCount > 1))
        {
            // A declared count prints as "2 leaves"; a missing one prints as "leaf count not
            // declared".
            var found = placed.PanelCount switch { { } n => $"{n} leaves", null => "leaf count not declared" };
            sink?.Report(new InapplicableIntent(
                sourceName,
                "family_type_panel_count",
                $"{requestedPanelCount} leaves",
                $"'{placed.FamilyName}:{placed.Name}' ({found})",
                verdict == OperationFit.Unstated && designNamedFamily.Length > 0
                    ? DesignsChoice(designNamedFamily, $"{requestedPanelCount}-leaf form")
                    : verdict == OperationFit.Unstated
                        && OpeningSymbolSelection.DeclaresLeafForm(DoorFamilyName.Read(placed).PanelCount, true)
                            ? NamedAs(placed, $"{requestedPanelCount}-leaf form")
                            : "The placed family's leaf count does not verify the design. " +
                    "Resizing its width does not add leaves. Load a matching family and re-apply, or inspect the family geometry and resolve the advisory."));
        }
        else
        {
            sink?.ReportClean(sourceName, "family_type_panel_count");
        }
    }
}
