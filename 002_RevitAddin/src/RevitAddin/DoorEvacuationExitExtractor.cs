/*
 * Stamps door exit roles in a single transaction. It collects every placed door instance, reads
 * each door's role with RevitOpeningCreator.ReadExitRole and writes it back with StampExitRole,
 * counting writes that succeed and writes that are refused. It commits once, throws if the commit
 * fails, and logs both counts. A companion mapping converts between Revit's DoorEvacuationExitType
 * and the wire strings.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using FamilyInstance = Autodesk.Revit.DB.FamilyInstance;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Records each door's evacuation-exit role on the door
/// (<c>FennoRa_EvacuationExitType</c>) immediately before an export.
/// Doors without a readable role are left untouched.
/// </summary>
public sealed class DoorEvacuationExitExtractor
{
    private readonly Document _doc;
    private readonly ILogger _log;

    public DoorEvacuationExitExtractor(Document doc, ILogger log)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>Stamps every placed door. Returns the count written.</summary>
    public int StampExitRoles()
    {
        var doors = new FilteredElementCollector(_doc)
            .OfCategory(BuiltInCategory.OST_Doors)
            .OfClass(typeof(FamilyInstance))
            .Cast<FamilyInstance>()
            .ToList();
        if (doors.Count == 0)
        {
            // With no doors, no transaction is opened at all.
            return 0;
        }

        int stamped = 0;
        // One transaction covers all doors, so the stamps commit or roll back together.
        using (var tx = RevitDocumentWriteGuard.NewTransaction(
            _doc,
            FennoRaTransactionName.For(TransactionOp.Setup, "Door Exit Roles", null)))
        {
            if (tx.Start() != TransactionStatus.Started)
            {
                _log.Warning("[door-egress] could not open a transaction — skipping door exit-role stamp");
                // If the transaction cannot start, no door is touched and the count is 0.
                return 0;
            }

            int refused = 0;
            foreach (var door in doors)
            {
                var role = RevitOpeningCreator.ReadExitRole(door);
                // A null role skips the write and leaves ok null, which counts as neither stamped
                // nor refused. So 5 doors with roles null, true, true, false, true give stamped 3
                // and refused 1.
                bool? ok = role is null ? null : RevitOpeningCreator.StampExitRole(door, role);
                if (ok == true)
                {
                    stamped++;
                }
                else if (ok == false)
                {
                    refused++;
                }
            }

            var status = tx.Commit();
            if (status != TransactionStatus.Committed)
            {
                // A failed commit throws instead of returning, so no count is reported for a batch
                // that was rolled back.
                throw new InvalidOperationException(RevitCreatorSupport.DescribeRollback(tx, status));
            }
            _log.Information("[door-egress] stamped means-of-egress role on {Count} door(s)", stamped);
            if (refused > 0)
            {
                _log.Warning(
                    "[door-egress] {Refused} door(s) could not take their exit role — FennoRa_EvacuationExitType is absent or read-only on them, so the export carries their previous role",
                    refused);
            }
        }
        return stamped;
    }
}

/// <summary>
/// Translates Revit's <see cref="DoorEvacuationExitType"/> to the wire vocabulary:
/// <c>exterior_exit</c>, <c>interior_exit</c>, <c>interior_passage</c>, or <c>none</c>.
/// </summary>
internal static class DoorEvacuationExitTypeMapping
{
    /// <summary>
    /// InteriorPassage maps to "interior_passage"; Unknown and any other value fall to "none".
    /// FromRole turns "none" back into Unknown, so Unknown survives a round trip.
    /// </summary>
    public static string ToRole(DoorEvacuationExitType value) => value switch
    {
        DoorEvacuationExitType.Exterior => "exterior_exit",
        DoorEvacuationExitType.Interior => "interior_exit",
        DoorEvacuationExitType.InteriorPassage => "interior_passage",
        _ => "none",
    };

    /// <summary>Unrecognised roles read as <c>Unknown</c>.</summary>
    public static DoorEvacuationExitType FromRole(string? role) => role switch
    {
        "exterior_exit" => DoorEvacuationExitType.Exterior,
        "interior_exit" => DoorEvacuationExitType.Interior,
        "interior_passage" => DoorEvacuationExitType.InteriorPassage,
        _ => DoorEvacuationExitType.Unknown,
    };
}
