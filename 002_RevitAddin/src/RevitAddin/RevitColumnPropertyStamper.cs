using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Projects the live column offsets into the IFC export's carriers, at
/// export.
/// </summary>
public sealed class RevitColumnPropertyStamper
{
    /// <summary>
    /// How many column ids the diagnostic cites. A count outweighs an
    /// enumeration.
    /// </summary>
    private const int SampleColumnIds = 5;

    /// <summary>
    /// Only architectural and structural column instances that carry a source name and have a
    /// non-empty write plan are kept.
    /// </summary>
    private readonly Document _doc;
    private readonly ILogger _log;

    public RevitColumnPropertyStamper(Document doc, ILogger log)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public void StampProperties()
    {
        var columns = new FilteredElementCollector(_doc)
            .OfClass(typeof(FamilyInstance))
            .WherePasses(new ElementMulticategoryFilter(
                new List<BuiltInCategory>
                {
                    BuiltInCategory.OST_Columns,
                    BuiltInCategory.OST_StructuralColumns,
                }))
            .Cast<FamilyInstance>()
            .Where(column => !string.IsNullOrEmpty(
                RevitElementIdentityStamp.ReadSourceName(column)))
            .Select(column => (Column: column, Writes: Plan(column)))
            .Where(entry => entry.Writes.Count > 0)
            .ToList();

        // Grouped columns are reported and never written. The log gives the full count and cites
        // at most SampleColumnIds of their ids.
        long[] grouped = columns
            .Where(entry => IsGrouped(entry.Column))
            .Select(entry => entry.Column.Id.Value)
            .ToArray();
        if (grouped.Length > 0)
        {
            _log.Warning(
                "[column-ifc] {Count} column(s) in a model group keep "
                + "stale offset carriers, e.g. {ColumnIds}, so their IFC "
                + "export does not carry what Revit holds now. An IFC "
                + "export carries the value such a parameter held "
                + "before, and no FennoRa value for one never written.",
                grouped.Length,
                grouped.Take(SampleColumnIds));
        }

        // With no ungrouped column left, return before a transaction is opened, so nothing is
        // started or committed.
        List<(FamilyInstance Column, IReadOnlyList<StampWrite> Writes)>
            unsaved = columns.Where(entry => !IsGrouped(entry.Column)).ToList();
        if (unsaved.Count == 0)
        {
            return;
        }

        using var transaction = RevitDocumentWriteGuard.NewTransaction(
            _doc,
            FennoRaTransactionName.For(
                TransactionOp.ColumnIfcProperties,
                "Column IFC Properties"));
        // Start is checked so that no write is attempted outside an open transaction.
        if (transaction.Start() != TransactionStatus.Started)
        {
            throw new InvalidOperationException(
                "Could not start the column IFC properties transaction.");
        }

        foreach ((FamilyInstance column, IReadOnlyList<StampWrite> writes) in unsaved)
        {
            // A refused parameter is logged and skipped. The other writes and columns still go
            // through, and the transaction still commits.
            string[] rejected = writes
                .Where(write => !SharedParameterStamping.Write(column, write))
                .Select(write => write.ParameterName)
                .ToArray();
            if (rejected.Length > 0)
            {
                _log.Warning(
                    "[column-ifc] Revit refused to write {Parameters} on "
                    + "column {ColumnId}. An IFC export carries the value "
                    + "such a parameter held before, and no FennoRa value "
                    + "for one never written.",
                    rejected,
                    column.Id.Value);
            }
        }

        // The success message is logged only after the commit is confirmed.
        if (transaction.Commit() != TransactionStatus.Committed)
        {
            throw new InvalidOperationException(
                "Column IFC properties could not be committed.");
        }

        _log.Information(
            "[column-ifc] projected the live offsets of {Count} column(s)",
            unsaved.Count);
    }

    /// <summary>
    /// Pairs each live offset with its carrier's stored value, bottom before top.
    /// ColumnIfcCarrierPlan decides from these which writes are needed.
    /// </summary>
    private static IReadOnlyList<StampWrite> Plan(FamilyInstance column)
    {
        return ColumnIfcCarrierPlan.Writes(
            NativeOffsetMeters(
                column,
                BuiltInParameter.STRUCTURAL_FRAME_CUT_OFFSET_BOTTOM),
            SharedParameterStamping.Read(
                column,
                "FennoRa_ColumnBaseOffset",
                StorageType.Double),
            NativeOffsetMeters(
                column,
                BuiltInParameter.STRUCTURAL_FRAME_CUT_OFFSET_TOP),
            SharedParameterStamping.Read(
                column,
                "FennoRa_ColumnTopOffset",
                StorageType.Double));
    }

    /// <summary>
    /// The live cut offset in meters, or <c>null</c> for a missing
    /// parameter.
    /// </summary>
    private static double? NativeOffsetMeters(
        FamilyInstance column,
        BuiltInParameter parameter)
    {
        // A missing parameter yields null, kept distinct from a real zero offset.
        Parameter? offset = column.get_Parameter(parameter);
        return offset is null
            ? (double?)null
            : RevitLengthUnits.ToMeters(offset.AsDouble());
    }

    /// <summary>
    /// Whether an element is a member of a model group, and so edited and
    /// saved through the group's own container elsewhere.
    /// </summary>
    private static bool IsGrouped(Element element) =>
        element.GroupId != ElementId.InvalidElementId;
}
