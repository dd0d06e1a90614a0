/*
 * Mints a new family type by duplicating a base type under a planned name and applying the planned
 * dimension writes. Each write must verify on the duplicate. For I-section plans, the realized
 * section must still match after regeneration. A minted door keeps the base type's kind and
 * operation declarations, and the type is then stamped. Any failure after duplication deletes the
 * duplicate and returns null, and the caller keeps the base type.
 */
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>The Revit seam of symbol minting: Core plans a symbol's name and dimension writes; this duplicates the base type, applies and verifies the writes, and deletes the duplicate when any of them does not hold.</summary>
internal static class RevitSymbolMinter
{
    /// <summary>Whether every dimension a write carries is one this symbol can take. A family parameter an instance cannot alter is a fixed dimension.</summary>
    public static bool MintAllowed(FamilySymbol baseSymbol, IReadOnlyList<SymbolParamWrite> writes) =>
        writes.Count > 0 && writes.All(write =>
            RevitFamilyParams.IsSymbolDimensionWritable(baseSymbol, write.Dimension));

    /// <summary>The Revit half: Core's planned name and writes, or null — in which case the caller falls back to the base symbol unchanged.</summary>
    public static FamilySymbol? TryMint(Document doc, FamilySymbol baseSymbol, SymbolPlan plan, ILogger log, string context)
    {
        // Non-mint plans return before anything in the document changes.
        if (plan.Action != SymbolAction.Mint) return null;

        FamilySymbol minted;
        try
        {
            // A name Revit rejects raises ArgumentException here. Nothing has been created yet, so
            // there is nothing to delete.
            minted = (FamilySymbol)baseSymbol.Duplicate(RevitName.FromDsl(plan.MintedName)!.Value);
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
            log.Warning("[mint] {Context} duplicate rejected the name {Name}; falling back", context, plan.MintedName);
            return null;
        }

        // The id is captured before any write so that every failure path can delete the duplicate
        // by id.
        var mintedId = minted.Id;
        try
        {
            // Writes stop at the first one that does not verify. Earlier writes disappear along
            // with the deleted duplicate.
            foreach (var write in plan.Writes)
                if (!RevitFamilyParams.TrySetSymbolDimension(minted, write))
                {
                    log.Warning("[mint] {Context} {Dimension} did not verify on {Name}; deleting the duplicate and falling back", context, write.Dimension, plan.MintedName);
                    DeleteStrayDuplicate(doc, mintedId, plan.MintedName, log, context);
                    return null;
                }
            if (!minted.IsActive) minted.Activate();
            if (plan.ISection is { } isection)
            {
                // Regeneration lets the realized dimensions reflect the writes. Planning from the
                // intended width and depth against what was realized should yield no further
                // writes, and any remaining write means the section did not hold.
                doc.Regenerate();
                var realized = RevitFamilyParams.ToSymbolInfo(minted);
                if (SymbolParamPlan.Plan(isection.WidthMeters, isection.DepthMeters, realized.WidthMeters, realized.HeightMeters, isection, realized.ISection, null, null).Count != 0)
                {
                    log.Warning("[mint] {Context} I-section changed after regeneration; deleting duplicate", context);
                    DeleteStrayDuplicate(doc, mintedId, plan.MintedName, log, context);
                    return null;
                }
            }
            // Door declarations are copied only after the dimensions have verified. A failure here
            // is only logged and does not undo the mint.
            PreserveDoorDeclaration(baseSymbol, minted, log);
            RevitMintedTypeStamp.Mark(minted);
            log.Debug("[mint] {Context} minted {Name} from {Base}", context, minted.Name, baseSymbol.Name);
            return minted;
        }
        catch (Exception x)
        {
            // This also catches failures from Activate, Regenerate and stamping, so no unverified
            // duplicate survives.
            log.Error(x, "[mint] {Context} threw ({ExceptionType}) after duplicating '{Name}'; deleting the stray duplicate and falling back to '{Base}' unchanged",
                context, x.GetType().Name, plan.MintedName, baseSymbol.Name);
            DeleteStrayDuplicate(doc, mintedId, plan.MintedName, log, context);
            return null;
        }
    }

    private static void PreserveDoorDeclaration(FamilySymbol source, FamilySymbol minted, ILogger log)
    {
        // Types outside the door category keep nothing extra.
        if (source.Category?.Id.Value != (long)BuiltInCategory.OST_Doors) return;
        PreserveDoorKind(source, minted, log);
        var facts = RevitFamilyParams.OperationFactsOf(source);
        // An operation is composed only when the mechanism is named and the panel count is
        // positive.
        if (!DoorPanelOperations.NamesAMechanism(facts.Mechanism) || facts.PanelCount is not > 0) return;
        // Only an empty, writable string parameter is filled. An operation already present on the
        // duplicate is kept.
        if (minted.GetParameter(ParameterTypeId.DoorOperationType) is not
            { StorageType: StorageType.String, IsReadOnly: false } parameter ||
            !string.IsNullOrEmpty(parameter.AsString()))
            return;
        var operation = DoorOperationToken.Fuse(facts.Mechanism, facts.PanelCount.Value, null).Token;
        if (!parameter.Set(operation))
            log.Warning("[mint] independent door declaration {Operation} could not be preserved on {Type}", operation, minted.Name);
    }

    private static void PreserveDoorKind(FamilySymbol source, FamilySymbol minted, ILogger log)
    {
        var declared = RevitFamilyParams.DeclaredDoorKindOf(source);
        // Nothing is copied when the base declares no kind or when the duplicate already declares
        // one.
        if (declared is null || RevitFamilyParams.DeclaredDoorKindOf(minted) is not null) return;
        // The method returns silently when the parameter is missing or not a writable string. It
        // warns only when Set reports failure.
        if (minted.get_Parameter((BuiltInParameter)(-1019017)) is not
            { StorageType: StorageType.String, IsReadOnly: false } parameter ||
            parameter.Set(DoorKinds.IfcToken(declared)))
            return;
        log.Warning("[mint] door kind {Kind} could not be preserved on {Type}", declared, minted.Name);
    }

    private static void DeleteStrayDuplicate(Document doc, ElementId mintedId, string mintedName, ILogger log, string context)
    {
        // A failed delete is logged and not rethrown, so TryMint still returns null.
        try { doc.Delete(mintedId); }
        catch (Exception delete)
        {
            log.Error(delete, "[mint] {Context} could not delete the stray duplicate '{Name}' ({ExceptionType}); it REMAINS in the document as an unstamped type whose name claims a size its geometry may not have — delete it by hand in the type browser", context, mintedName, delete.GetType().Name);
        }
    }
}
