using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// The contracts' <em>PointPlacement</em>, live: a model-space point plus the optional plan rotation about
/// vertical. Equality compares the fields, which is what the point-shape stamp compares — two families
/// whose square objects agree in value must share type geometry.
/// </summary>
public sealed record PointPlacementLive(double XMeters, double YMeters, double ZMeters, double? PlanAngleRadians);

/// <summary>
/// An <see cref="OpeningLive"/>'s stack of marker facts, one level on: the five stamps the writer's
/// <c>OpeningStampStamper</c> putting onto the opening's type comments.
/// </summary>
/// <param name="Operation">
/// <c>Préhension</c> — the opening's operation. A door's read of <c>OpeningKind.OperationOf</c> and lock;
/// a window's joined values, ';'-separated.
/// </param>
/// <param name="PanelCount"><c>NombreVantaux</c> (Door only).</param>
/// <param name="Partitioning"><c>Partage</c> (window only).</param>
/// <param name="FallProtection">
/// <c>ProtectionChute</c> (window only): the enclosing spaces' shared Large Opening Code value, or empty.
/// </param>
/// <param name="ExitRole"><c>NatureSortie</c> (Door only): the dominant asserted room role, or <c>"none"</c>.</param>
/// <remarks>
/// <c>Largeur</c> and <c>Hauteur</c> are the persisted sizes — the adapter's <see cref="OpeningLive"/> size
/// fields (which already keep the legacy flush source). <c>IFCExportType</c> stays owned by the Fire ladder,
/// an independent per-opening input, never part of this stack.
/// </remarks>
public sealed record OpeningStampedFacts(
    string Operation,
    int PanelCount,
    string Partitioning,
    string FallProtection,
    string ExitRole)
{
    /// <summary>A door stack: <em>Portes</em>'s five stamps, the window fields empty.</summary>
    public static OpeningStampedFacts Door(string operation, int panelCount, string exitRole) =>
        new(operation ?? string.Empty, panelCount, Partitioning: string.Empty, FallProtection: string.Empty,
            ExitRole: string.IsNullOrEmpty(exitRole) ? "none" : exitRole);

    /// <summary>
    /// A window stack: the arrangement's <em>joined</em> operation, the joined partitioning and the joined
    /// fall protection, the door-only fields empty. The joins are the window writer's
    /// (<c>WindowParameterWriter.JoinedOperation</c> and <c>.PartitioningOf</c>), handed in as their joined
    /// strings: trailing fixed panels trimmed, so the arrangement partition stamps "/" where the inspected
    /// pre-arrangement partition stamps "Fixe". Only the first 3 operations of the midrail's two facing
    /// sub-runs are carried, so a caller handing a wider list would drift this stack from the Revit window
    /// writer's marker.
    /// </summary>
    public static OpeningStampedFacts Window(
        System.Collections.Generic.IEnumerable<string> panelOperations,
        string partitioning,
        string fallProtection)
    {
        // Throws at once on a null sequence. A null element is allowed and reads as an empty
        // operation.
        System.ArgumentNullException.ThrowIfNull(panelOperations);
        // The cut to 3 happens before null entries become empty and before trimming. A fourth
        // entry is lost even when the first three are blank: ["", "", "", "A"] gives "".
        // Whitespace-only entries become empty here, so the loop below trims them as well.
        System.Collections.Generic.List<string> operations = panelOperations
            .Take(3)
            .Select(operation => (operation ?? string.Empty).Trim())
            .ToList();
        // Only trailing blanks are dropped, so interior positions survive: ["", "Fixe", ""] joins
        // to ";Fixe". Without trimming, a fixed last panel would stamp "Oscillo;" where the writer
        // stamps "Oscillo". The Count guard stops ^1 from reading an empty list, so no operations
        // at all give "".
        while (operations.Count > 0 && operations[^1].Length == 0)
            operations.RemoveAt(operations.Count - 1);
        // PanelCount 0 and ExitRole "none" are the fixed window values. Door stores "none" for a
        // missing exit role too, so the field is never empty on either kind.
        return new OpeningStampedFacts(
            Operation: string.Join(";", operations),
            PanelCount: 0,
            Partitioning: partitioning ?? string.Empty,
            FallProtection: fallProtection ?? string.Empty,
            ExitRole: "none");
    }

    /// <summary>
    /// Assembles the stamped fact tuple of a flow's opening composition intent from its own fields, with
    /// exactly the join the Revit writer's <c>OpeningSizeWriter</c> applies: a window's
    /// <see cref="OpeningStampedFacts.Operation"/> is the ';'-join of the composition's panel operations
    /// (<c>WindowParameterWriter.JoinedOperation</c>), its partitioning joined by '/'
    /// (<c>WindowParameterWriter.PartitioningOf</c>), and for a door the operation and panel count the
    /// composition's. The call-plan validation compares the created opening's read facts against this
    /// tuple, so both readers share one assembly of it.
    /// </summary>
    public static OpeningStampedFacts Of(CreateOpeningCommand command)
    {
        // Door turns a null operation into empty and an empty exit role into "none". So the
        // assembled tuple carries those defaults rather than the command's raw nulls.
        System.ArgumentNullException.ThrowIfNull(command);
        // Splitting with StringSplitOptions.None keeps empty entries, so each operation keeps its
        // position through the round trip. Window then applies the same cut to 3 and trailing
        // trim, so "A;B;C;D" assembles as "A;B;C" and "A;;" as "A". That is what the writer's join
        // yields for that arrangement.
        return command.IsWindow
               ? Window(
                     command.Operation.Split(";", System.StringSplitOptions.None),
                     command.WindowPartitioning,
                     command.FallProtection)
               : Door(command.Operation, command.PanelCount, command.ExitRole);
    }

    /// <summary>
    /// Whether this tuple and <paramref name="other"/> agree on the mechanism of the opening: the operation
    /// code and the panel count. The other three fields (the partitioning, the fall protection and the exit
    /// role) vary between the consistent shapes of one mechanism — the partition store legitimately stamps a
    /// narrower partitioning wherever the fold does not reach, the two contributors of a width form may differ
    /// in the large-opening code, and the exit role differs per asserted role — so only the mechanism belongs
    /// to the recorded design.
    /// </summary>
    public bool SameMechanism(OpeningStampedFacts other)
    {
        // A null other throws rather than counting as a mismatch.
        System.ArgumentNullException.ThrowIfNull(other);
        // Ordinal, so case and accents must match exactly. A window stack always carries
        // PanelCount 0, so two windows compare on the joined operation alone. Partitioning, fall
        // protection and exit role are deliberately left out.
        return string.Equals(Operation, other.Operation, System.StringComparison.Ordinal)
            && PanelCount == other.PanelCount;
    }
}

/// <summary>
/// An existing opening as seen by <em>Ouvertures</em>: the net-form file's hosted-placement contract carried live,
/// its hosted placement plus the stored design (size + sill) and the side flips. What the flow reads from a Revit
/// opening (the adapter's <c>OpeningSilentWriter</c> probes the live hand and facing there).
/// </summary>
/// <param name="LevelElevationFeet">The absolute elevation of the opening's level, for the sill = placement Z − sill.</param>
/// <param name="Placement">The opening's actual hosted placement.</param>
/// <param name="LevelId">The hosting level, or <c>null</c> when the opening itself cannot name it.</param>
/// <param name="Levels">
/// The catalogue of the model's levels — the candidates a target level is chosen among. Carried here as the
/// adapter's flow context, like <see cref="LevelElevationFeet"/>, so the flow only compares and records the
/// levels the writer hands it.
/// </param>
/// <param name="DesignPlacement">The recorded hosted placement; when set the opening is a <em>modified</em> opening whose movement the flow rejects.</param>
/// <param name="LastWrittenPlacement">The placement an external program may save back while editing this opening.</param>
/// <param name="SillMeters">The recorded sill, <c>null</c> when not determinable (leave it).</param>
/// <param name="HandFlipped">
/// The live hand (= !flipHand) read from the placement transform; <c>null</c> when it cannot be determined
/// (a flipped placement read by the adapter), in which case the hand is left unchanged.
/// </param>
/// <param name="FacingFlipped">
/// The live facing (= flipFacing) read from the placement transform; <c>null</c> when it cannot be determined
/// (a vertical placement plane, or a flipped one), in which case the facing is left unchanged.
/// </param>
/// <param name="Mark">The value of the <em>Mark</em> built-in parameter — the opening's in-project designation, e.g. <c>Ext-C3</c>. Empty when unset or unreadable.</param>
/// <param name="IfcTagHoldsMark">
/// <c>true</c> when the legacy <em>Ext - Repère IFC</em> tag holds the designation, so the Mark should be fed from it;
/// <c>false</c> when the Mark is the designation's own home (or none) and is left unwritten. Read by the adapter's tag probes.
/// </param>
/// <param name="Symbol">The opening's <see cref="OpeningSymbolInfo"/> for the installation legend's declaration, read only <em>beside</em> the legend's discovery rather than in it (same inert-preservation rule: a symbol absent from the live model reports no side and is left untouched).</param>
/// <param name="SizeWritable">
/// Whether the opening's persisted sizes are a family shape the net-form writer's <c>OpeningFamilyGeometry</c>
/// binds — the net file's <c>_OUV_LARGEUR_</c>/<c>_OUV_HAUTEUR_</c> trio on a door or a window curtain cell,
/// with the window-only <c>_OUV_HAUTEUR_MAX_</c> also required on a window. Read beside the discovery rather
/// than in it: a <c>false</c> leaves the opening discoverable and inert. Why it gates a declared size change:
/// a door whose shape carries no bound width can silently lose a declared width change (the sill — outside the
/// planned note's coverage — would still land), so the preservation guarantee holds only when the family is one
/// the change can soundly write extents into. The trio's names are the net-form value CONTRACT implemented by
/// the adapter's <c>OpeningSilentWriter.FamilyGeometry</c>, and every member matters: dropping
/// <c>_OUV_HAUTEUR_</c> breaks the extents convention (the universal width extent plus the window's own
/// height gate), and a stray <c>_OUV_LARGEUR_MIN_</c> on a door shape would wrongly classify it writable
/// while <c>DoorParameterWriter</c> binds no Min and would leave the min-width payload inert — so the two
/// helpers do not share one name list. Unverifiable and false when not — never guessed. Only a declared size
/// change consults it: a size-preserving placement change writes no extent and stays unrestricted.
/// </param>
/// <param name="FireRatingHours">
/// The <em>Durée coupe-feu</em> field for the installation legend's Fire column, read by the adapter with a
/// true parameter read of the type field, the type-field mirror of the legend's om household read: a present
/// blank or unparseable field is <see cref="double.NaN"/> (reads clear), a field absent from the live model
/// (legacy flush tables without the column) is <c>0</c>. Carried only for the read side, so no precision
/// guard ever compares it.
/// </param>
/// <param name="Stamps">
/// The opening's <see cref="OpeningStampedFacts"/> — its five marker stamps. Read by the adapter's
/// <c>OpeningSilentWriter</c> beside the discovery: the opening's persisted <em>Largeur</em>/<em>Hauteur</em>
/// are the size fields above and the legacy flush source is already applied there, and <c>IFCExportType</c>
/// is the Fire ladder's own, so neither is part of the stack.
/// </param>
/// <param name="FillsCurtainCell">
/// <c>true</c> when the opening's host is a curtain CELL's mullion family rather than the curtain wall:
/// the cell's gate leaves off the wallness gates clauses 5 (same kind) and 6 (same width), so a family
/// opening in such a cell partitions under the required gates on the cell alone.
/// </param>
/// <param name="TypeShowsLastWrite">
/// <c>true</c> when the type's OWN <em>Type Mark</em>/<em>Description</em> equals the stamp tuple this flow's
/// writer last wrote to it — the opening is still showing its last write. The witness that the witness clause
/// checks before dirtying: a status-only or size-restricted writer that shares this one's type must skip
/// balancing rather than paint the shared byte image (composition marker amendment v3; the clause's
/// instrument tolerance — another opening's later written size — is in the adapter's witness probe). Read by
/// the adapter's <c>OpeningSilentWriter.TypeShowsLastWrite</c>; no precision guard compares it.
/// </param>
public sealed record OpeningLive(
    bool Pinned,
    bool IsWindow,
    HostedPlacement Placement,
    long? LevelId,
    System.Collections.Generic.IReadOnlyList<LevelCandidate> Levels,
    HostedPlacement DesignPlacement,
    HostedPlacement LastWrittenPlacement,
    double? SillMeters,
    double LevelElevationFeet,
    bool? HandFlipped,
    bool? FacingFlipped,
    string Mark,
    bool IfcTagHoldsMark,
    OpeningSymbolInfo Symbol,
    bool SizeWritable,
    double FireRatingHours = double.NaN,
    OpeningStampedFacts Stamps = null,
    bool FillsCurtainCell = false,
    bool TypeShowsLastWrite = false) : ElementLive(Pinned)
{
    /// <summary>
    /// An init-only member outside the positional list. It is not part of the record's Deconstruct,
    /// but it still takes part in the record's value equality. It is null unless set through an
    /// initializer.
    /// </summary>
    public double? RoofRotationRadians { get; init; }
}
