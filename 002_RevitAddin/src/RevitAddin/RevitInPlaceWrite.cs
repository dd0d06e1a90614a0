using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using RevitAddin.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin;

/// <summary>The one way to change an existing element's state during an update.
///
/// Every parameter edit, every type swap and every move runs in its own transaction: the edit
/// lands and is committed, or it is refused, recorded and rolled back on ITS transaction alone.</summary>
internal static class RevitInPlaceWrite
{
    /// <summary>A group for one in-place change: the change or every change.</summary>
    internal static UpdateOutcome InOneGroup(Document doc, string category, string subject,
        Func<bool> write, Action<Exception> onThrow)
    {
        // A write may run several transactions; assimilating them merges the whole change into one
        // undo step.
        using var group = RevitDocumentWriteGuard.NewTransactionGroup(doc, FennoRaTransactionName.For(TransactionOp.ApplyUpdate, category, subject));
        try
        {
            group.Start();
            // Assimilate runs only when every write reported success.
            if (write() && group.Assimilate() == TransactionStatus.Committed)
                return UpdateOutcome.Applied;
        }
        catch (Exception failure)
        {
            onThrow(failure);
        }
        // Reached on a refused write, a group that did not commit, or a throw; the guard skips a
        // group that Assimilate already ended.
        RollBackIfOpen(group);
        // Types cached during the refused writes may no longer match the document.
        RevitCreatorSupport.InvalidateTypes();
        return UpdateOutcome.ApplyFailed;
    }

    internal static void RollBackIfOpen(TransactionGroup group)
    {
        // Revit throws when rolling back a group that was never started or has already ended.
        if (group.HasStarted() && !group.HasEnded()) group.RollBack();
    }

    // --- parameters: one at a time, each in its own transaction, so a value Revit will not take
    // never edits anything around it.

    internal static bool SetParameter(Element element, BuiltInParameter parameter,
        Func<Parameter, bool> set, string category, string subject)
    {
        var target = element.get_Parameter(parameter);
        // Refused before any transaction starts, so nothing needs rolling back.
        if (target is null || target.IsReadOnly)
            return Refused(Label(parameter) + " is missing or read-only on this element");
        using var tx = RevitDocumentWriteGuard.NewTransaction(element.Document, FennoRaTransactionName.For(TransactionOp.ApplyUpdate, category, subject));
        tx.Start();
        // Installed before the edit so failures raised by the write go to the apply preprocessor.
        RevitInPlaceWrite.Suppress(tx);
        // On refusal Commit is skipped; disposing the still-open transaction rolls it back.
        return (set(target) || Refused("Revit did not take the new value of " + Label(parameter)))
            && tx.Commit() == TransactionStatus.Committed;
    }

    internal static bool SetLength(Element element, BuiltInParameter parameter,
        double meters, string category, string subject)
        => SetParameter(element, parameter, writable =>
            writable.StorageType == StorageType.Double && writable.Set(RevitLengthUnits.ToFeet(meters)),
            category, subject);

    internal static bool SetLevel(Element element, BuiltInParameter parameter,
        Level? level, string category, string subject)
        => level is not null
            ? SetParameter(element, parameter, writable => writable.Set(level.Id), category, subject)
            : Refused("no level in the project stands where the design's " + Label(parameter) + " does");

    /// <summary>Several level parameters in ONE transaction: an element's base and top either
    /// both land or both roll back, so a refused top cannot leave the base where the design
    /// wanted it.</summary>
    internal static bool SetLevels(Element element, IReadOnlyList<(BuiltInParameter, Level?)> levels,
        string category, string subject)
    {
        // An empty list succeeds without opening a transaction.
        if (levels.Count == 0) return true;
        using var tx = RevitDocumentWriteGuard.NewTransaction(element.Document, FennoRaTransactionName.For(TransactionOp.ApplyUpdate, category, subject));
        tx.Start();
        RevitInPlaceWrite.Suppress(tx);
        // All stops at the first refusal, so later pairs are never tried, and the skipped Commit
        // rolls back the earlier ones.
        return levels.All(pair => pair is (_, null)
                ? Refused("no level in the project stands where the design's " + Label(pair.Item1) + " does")
                : element.get_Parameter(pair.Item1) is { IsReadOnly: false } target
                    ? target.Set(pair.Item2!.Id) || Refused("Revit did not take the new level of " + Label(pair.Item1))
                    : Refused(Label(pair.Item1) + " is missing or read-only on this element"))
            && tx.Commit() == TransactionStatus.Committed;
    }

    // --- the built element's type: the type swap on its own transaction, refused all-or-nothing.

    /// <summary>True when the instance now carries the design's type.</summary>
    internal static bool ChangeType(Document doc, FamilyInstance instance,
        Func<FamilySymbol?> prepare, string category, string subject,
        Action<FamilySymbol>? onTheNewType = null,
        bool curtainCell = false, Serilog.ILogger? log = null)
        => Retyped(doc, instance, prepare, category, subject, onTheNewType, curtainCell, log) is not null;

    /// <summary>Changes the instance's type in ONE transaction; returns the instance that carries
    /// the new type, or null when the change was refused.</summary>
    internal static FamilyInstance? Retyped(Document doc, FamilyInstance instance,
        Func<FamilySymbol?> prepare, string category, string subject,
        Action<FamilySymbol>? onTheNewType = null,
        bool curtainCell = false, Serilog.ILogger? log = null)
    {
        using var tx = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(TransactionOp.ApplyUpdate, category, subject));
        // Started before prepare, so anything prepare writes, such as loading the type, rolls back
        // with a refused swap.
        tx.Start();
        RevitInPlaceWrite.Suppress(tx);
        var symbol = prepare();
        if (symbol is null)
            return RefusedAs<FamilyInstance>("the design's type is not loaded in the project");
        if (!instance.IsValidType(symbol.Id))
            return RefusedAs<FamilyInstance>("this instance cannot take the type '" + symbol.Name + "' (another category or placement)");

        var onType = StandOn(doc, instance, symbol, curtainCell, log ?? Serilog.Core.Logger.None);
        if (onType is null)
            return RefusedAs<FamilyInstance>("the change to the type '" + symbol.Name + "' did not land");
        // Runs inside the same transaction; its writes commit or roll back with the swap.
        onTheNewType?.Invoke(symbol);
        // A commit that fails returns null without recording a refusal.
        return tx.Commit() == TransactionStatus.Committed ? onType : null;
    }

    /// <summary>The built element carries the type the design named - or, on a curtain cell,
    /// the cell is swapped for an instance of it. Null when the type did not land.</summary>
    private static FamilyInstance? StandOn(Document doc, FamilyInstance instance,
        FamilySymbol symbol, bool curtainCell, Serilog.ILogger log)
    {
        if (!symbol.IsActive)
            // An inactive type must be activated before an instance can take it.
            RevitNativePreservation.Activate(symbol);

        // The grid swap runs only when the type differs; a cell already on the type falls through
        // and is returned as is.
        if (instance.GetTypeId() != symbol.Id && curtainCell)
        {
            // A curtain cell swaps through its grid; the instance that comes back is the one
            // carrying the new type, not the one passed in.
            if (RevitCurtainGridCells.SwapCellType(doc, instance, symbol.Id, false, log) is not FamilyInstance cell
                || cell.GetTypeId() != symbol.Id)
                return null;
            return cell;
        }
        if (instance.GetTypeId() != symbol.Id)
            instance.ChangeTypeId(symbol.Id);
        // Read back, because the call alone does not prove the type landed.
        return instance.GetTypeId() == symbol.Id ? instance : null;
    }

    // --- an instance the design moved: one move, one transaction, checked after regeneration.

    /// <summary><paramref name="destination"/>: where the design wants the instance's location
    /// point. <paramref name="inPlan"/> confines the displacement to the plan.</summary>
    internal static bool MoveOnto(Document doc, FamilyInstance instance, XYZ destination,
        bool inPlan, Action<Transaction> suppress, string category, string subject)
    {
        if (instance.Location is not LocationPoint at)
            return Refused("the instance has no point location to move");
        var displacement = Measured(destination - at.Point, inPlan);
        // Nothing to move: success without opening a transaction.
        if (displacement.IsZeroLength()) return true;
        using var moved = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(TransactionOp.ApplyMove, category, subject));
        moved.Start();
        // The failure handling is the caller's, not Suppress, unlike the other writes here.
        suppress(moved);
        ElementTransformUtils.MoveElement(doc, instance.Id, displacement);
        doc.Regenerate();
        // 1 mm, in feet.
        return (Measured(destination - at.Point, inPlan).GetLength() <= 0.003280839895013123
                || Refused("the instance did not arrive at the design's point on its host"))
            && moved.Commit() == TransactionStatus.Committed;
    }

    /// <summary>Records a refused write; false is the result.</summary>
    internal static bool Refused(string why)
    {
        RevitCreatorSupport.Rollbacks.RecordRefusedByFennoRa(why);
        return false;
    }

    /// <summary>The localized, quoted label of a parameter; the enum name where Revit has
    /// none.</summary>
    private static string Label(BuiltInParameter parameter)
    {
        try { return "\"" + LabelUtils.GetLabelFor(parameter) + "\""; }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException) { return parameter.ToString(); }
    }

    private static T? RefusedAs<T>(string why) where T : class
    {
        Refused(why);
        return null;
    }

    /// <summary>Plan-only work pins Z so it can never lift an element off its host.</summary>
    private static XYZ Measured(XYZ offset, bool inPlan)
        => inPlan ? new XYZ(offset.X, offset.Y, 0) : offset;

    /// <summary>Hands the transaction's failures to the apply failure preprocessor and clears
    /// them after a rollback.</summary>
    internal static void Suppress(Transaction tx)
    {
        var options = tx.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures(observeEveryFailure: null));
        // Failures left by a rollback are cleared rather than shown to the user.
        options.SetClearAfterRollback(true);
        tx.SetFailureHandlingOptions(options);
    }
}
