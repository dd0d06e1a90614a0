using Autodesk.Revit.DB;
using RevitAddin.Core;
using BuiltInParameter = Autodesk.Revit.DB.BuiltInParameter;

namespace RevitAddin;

internal static class RevitCurtainPanelTypes
{
    // The panel type is bound on the curtain wall type, so every panel of the wall uses it.
    internal static string? Stand(Document doc, ElementType type, ElementType? template, CurtainPanelStatement panel,
        BuiltInParameter slotParameter = BuiltInParameter.AUTO_PANEL_DEFAULT)
    {
        var plan = FramingTypeResolution.PlanPanel(panel, RevitMullionTypes.PanelRecords(doc), template?.Id.Value);
        var (panelType, reason) = plan switch
        {
            FramingTypePlan.Use u => (doc.GetElement(new ElementId(u.TypeId)) as ElementType, "the panel type the plan named is gone"),
            FramingTypePlan.Mint mint => MintPanel(doc, mint, panel),
            FramingTypePlan.Refuse refuse => (null, refuse.Reason),
            _ => (null, "no panel type was planned"),
        };
        // A null return means success. Any string is the reason for failure.
        if (panelType is null) return reason;
        // A reused existing type is permitted as a reference; a freshly minted duplicate needs no allowance.
        if (plan is FramingTypePlan.Use) RevitNativePreservation.PermitTypeReference(panelType);
        var binding = type.get_Parameter(slotParameter);
        // Fails when the curtain type lacks the slot parameter, when it is read-only, or when
        // Revit rejects the id.
        return binding is null || binding.IsReadOnly || !binding.Set(panelType.Id)
            ? "Revit refused the panel type on the curtain type" : null;
    }

    private static (ElementType? Type, string Reason) MintPanel(Document doc, FramingTypePlan.Mint mint, CurtainPanelStatement panel)
    {
        if (doc.GetElement(new ElementId(mint.BaseTypeId)) is not ElementType baseType)
            return (null, "the panel type to duplicate is gone");
        // Duplicate the planned base panel type.
        if (baseType.Duplicate(mint.Name) is not { } duplicate)
            return (null, $"Revit did not duplicate the panel type '{baseType.Name}' ({baseType.GetType().Name}) as '{mint.Name}'");
        // Write the panel's offset and thickness and read each back before this transaction can
        // save the duplicate.
        if (!(WriteLength(duplicate, BuiltInParameter.CURTAIN_WALL_SYSPANEL_OFFSET, panel.OffsetMeters) &&
              WriteLength(duplicate, BuiltInParameter.CURTAIN_WALL_SYSPANEL_THICKNESS, panel.ThicknessMeters) &&
              WriteMaterial(duplicate, panel)))
        {
            // The duplicate is deleted so that a type holding only some of the written values does
            // not stay in the document.
            doc.Delete(duplicate.Id);
            return (null, $"Revit did not hold the panel dimensions or material written on '{mint.Name}'");
        }
        // Stamping comes last, so only a duplicate that kept every written value carries the
        // authored name.
        RevitCurtainPanelAlias.StampNewType(duplicate, panel.Name);
        return (duplicate, null);
    }

    // Resolves the panel's named material, assigns it on the duplicate and proves the assignment
    // by an exact read-back before this transaction can save it.
    private static bool WriteMaterial(ElementType type, CurtainPanelStatement panel)
    {
        // With no material requested, the material from the base type is kept and counts as
        // success.
        if (panel.MaterialName is null) return true;
        var materialId = RevitMaterialResolver.ResolveOrCreate(type.Document, panel.MaterialName, panel.Appearance);
        // A material that resolves but does not match the requested name and appearance fails the
        // write.
        if (type.Document.GetElement(materialId) is not Material resolved ||
            !RevitMaterialResolver.Matches(resolved, panel.MaterialName, panel.Appearance))
            return false;
        if (type.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM) is not { IsReadOnly: false } p ||
            !p.Set(materialId)) return false;
        return p.AsElementId() == materialId;
    }

    private static bool WriteLength(Element type, BuiltInParameter which, double meters)
    {
        if (type.get_Parameter(which) is not { IsReadOnly: false } p ||
            !p.Set(RevitLengthUnits.ToFeet(meters))) return false;
        // Compared in metres after a round trip through feet, the same way the value was supplied.
        return SymbolParamPlan.MatchesWrittenValue(RevitLengthUnits.ToMeters(p.AsDouble()), meters);
    }
}
