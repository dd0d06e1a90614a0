using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Stamps the authored IFC export class onto a placed instance when the
/// decision in <see cref="FamilyIfcExportClass.RequiresCarry"/> says the
/// instance must carry its own value. This file only does the Revit reads.
/// </summary>
internal static class RevitFamilyIfcExportClass
{
    /// <summary>
    /// Runs only the Revit reads; FamilyIfcExportClass.RequiresCarry alone decides whether the
    /// authored value is written onto the instance.
    /// </summary>
    internal static void Carry(Element instance, string authored)
    {
        string? current = instance
            .get_Parameter(BuiltInParameter.IFC_EXPORT_ELEMENT_AS)
            ?.AsString();
        // Read from the element type, not the instance; null when the type or its parameter is
        // missing.
        string? containerCategory = instance.Document
            .GetElement(instance.GetTypeId())
            ?.get_Parameter(BuiltInParameter.IFC_EXPORT_ELEMENT_TYPE_AS)
            ?.AsString();
        if (FamilyIfcExportClass.RequiresCarry(authored, current, containerCategory))
        {
            RevitIfcExportClass.Stamp(instance, authored);
        }
    }
}
