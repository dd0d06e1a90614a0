using System;
using System.Linq;
using Autodesk.Revit.DB;
using FamilyInstance = Autodesk.Revit.DB.FamilyInstance;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Records each door's mirror-flip state on the door, immediately before an export,
/// so a door the human mirrored in Revit stays mirrored when the model comes back.
/// The flip is read from <c>HandFlipped</c> (left/right) and <c>FacingFlipped</c>
/// (in/out) and written to the <c>FennoRa_DoorHandFlipped</c> and
/// <c>FennoRa_DoorFacingFlipped</c> parameters.
/// </summary>
public sealed class DoorOrientationExtractor
{
    private readonly Document _doc;
    private readonly ILogger _log;

    public DoorOrientationExtractor(Document doc, ILogger log)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>
    /// Stamps every placed door with its mirror state and returns the count of doors
    /// stamped. Every door gets both stamps on every export, so a stamp never carries
    /// a previous export's flip after the human unmirrors the door.
    /// </summary>
    public int StampOrientations()
    {
        var doors = new FilteredElementCollector(_doc)
            .OfCategory(BuiltInCategory.OST_Doors)
            .OfClass(typeof(FamilyInstance))
            .Cast<FamilyInstance>()
            .ToList();
        if (doors.Count == 0)
        {
            return 0;
        }

        // The transaction is disposed when the method ends. If Commit was never reached, Revit
        // rolls it back.
        using var tx = RevitDocumentWriteGuard.NewTransaction(
            _doc,
            FennoRaTransactionName.For(TransactionOp.Setup, "Door Orientation", null));
        if (tx.Start() != TransactionStatus.Started)
        {
            _log.Warning("[door-orientation] could not open a transaction — skipping door orientation stamp");
            return 0;
        }

        var tally = DoorOrientationStamp.Tally.Empty;
        foreach (var door in doors)
        {
            // Both existing stamps are read before either write, so Decide compares the live flips
            // against the previous export's values.
            var decision = DoorOrientationStamp.Decide(
                door.HandFlipped,
                door.FacingFlipped,
                ReadStamp(door, "FennoRa_DoorHandFlipped"),
                ReadStamp(door, "FennoRa_DoorFacingFlipped"));

            // Refused writes are counted rather than dropped — a door without these
            // stamps loses a human's flip on the round trip — and surfaced as a
            // warning below.
            var wrote = SharedParameterStamping.SetBool(
                door,
                "FennoRa_DoorHandFlipped",
                decision.Hand);
            // The &= operator does not short-circuit, so the facing write is still tried when the
            // hand write was refused.
            wrote &= SharedParameterStamping.SetBool(
                door,
                "FennoRa_DoorFacingFlipped",
                decision.Facing);
            // A door counts as stamped only when both writes succeed. One refused write sends it
            // to Skip.
            tally = wrote ? tally.Add(decision) : tally.Skip();
        }

        var status = tx.Commit();
        if (status != TransactionStatus.Committed)
        {
            throw new InvalidOperationException(RevitCreatorSupport.DescribeRollback(tx, status));
        }
        // Announce runs only after a successful commit, so the log never reports stamps that were
        // rolled back.
        Announce(tally);
        return tally.Stamped;
    }

    /// <summary>
    /// Always logs a summary line, even at zero, and warns when some doors could not
    /// be stamped, because a flip on those doors will be lost on the round trip.
    /// </summary>
    private void Announce(DoorOrientationStamp.Tally tally)
    {
        var report = tally.Announce();
        // Rescued is the only verdict with its own message. Every other verdict logs the
        // no-stale-stamp line.
        if (report.Verdict == DoorOrientationStamp.Verdict.Rescued)
        {
            _log.Information(
                "[door-orientation] {Rescued} of {Stamped} door(s) had a stale orientation stamp — re-read from Revit so the human's flip survives the round trip",
                tally.Rescued,
                tally.Stamped);
        }
        else
        {
            // Emitted even at zero, so a healthy export stays distinguishable from
            // one where the detection never ran.
            _log.Information(
                "[door-orientation] re-read {Stamped} door(s) from Revit; none had a stale stamp",
                tally.Stamped);
        }

        if (report.HasUnstampedDoors)
        {
            _log.Warning(
                "[door-orientation] {Skipped} door(s) could not be stamped — the FennoRa_Door orientation parameters are absent or read-only on them, or they are model group members, so a human's flip on those doors will NOT survive the round trip",
                tally.Skipped);
        }
    }

    /// <summary>
    /// The door's existing stamp, or null when it has none. Restricted to
    /// StorageType.Integer so a misconfigured parameter never reads as a stamp.
    /// </summary>
    private static bool? ReadStamp(FamilyInstance door, string paramName)
    {
        var param = door.LookupParameter(paramName);
        // A parameter without a value reads as no stamp, not as false. Any nonzero integer reads
        // as true, for example 1 as true and 0 as false.
        if (param is { HasValue: true, StorageType: StorageType.Integer })
        {
            return param.AsInteger() != 0;
        }
        return null;
    }
}
