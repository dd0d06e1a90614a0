/*
 * Builds and reads entities in an IFC file opened through Revit's IFC API. Property sets are
 * created as an IfcPropertySet linked to one product by an IfcRelDefinesByProperties, each with
 * its own GlobalId, which is fresh unless the caller passes one. Attribute readers return an empty
 * string for a missing value and compare type names without regard to case. MetersPerLengthUnit
 * derives the metre scale of the project's length unit and throws on anything it cannot qualify.
 * ReplaceExport writes the edited file to a temporary path and moves it over the export.
 */
using Autodesk.Revit.DB.IFC;
using RevitAddin.Core;

namespace RevitAddin;

internal static class RevitIfcFileProjection
{
    /// <summary>
    /// Empty values are left out, and when both are empty no set is created at all.
    /// </summary>
    internal static void AddElementIdentity(IFCFile file, IFCAnyHandle product, string sourceName, string uid)
    {
        HashSet<IFCAnyHandle> properties = [];
        if (!string.IsNullOrEmpty(sourceName))
            properties.Add(TextProperty(file, "SourceName", sourceName));
        if (!string.IsNullOrEmpty(uid))
            properties.Add(TextProperty(file, "Uid", uid));
        if (properties.Count == 0)
            return;
        AddPropertySet(file, product, "FennoRa_Element", properties);
    }

    /// <summary>
    /// Values are typed IfcLabel; the project phase list uses IfcText instead.
    /// </summary>
    internal static IFCAnyHandle TextProperty(IFCFile file, string name, string value) =>
        Property(file, name, IFCData.CreateStringOfType(value, "IfcLabel"));

    internal static IFCAnyHandle Property(IFCFile file, string name, IFCData value)
    {
        var property = file.CreateInstance("IfcPropertySingleValue");
        property.SetAttribute("Name", name);
        property.SetAttribute("NominalValue", value);
        return property;
    }

    /// <summary>
    /// Two fresh ids are drawn on every call, so repeating it yields distinct sets.
    /// </summary>
    internal static void AddPropertySet(IFCFile file, IFCAnyHandle product, string name, HashSet<IFCAnyHandle> properties) =>
        AddPropertySet(file, product, name, properties, FreshGlobalId(), FreshGlobalId());

    internal static void AddPropertySet(
        IFCFile file,
        IFCAnyHandle product,
        string name,
        HashSet<IFCAnyHandle> properties,
        string psetGlobalId,
        string relationGlobalId)
    {
        var pset = Root(file, "IfcPropertySet", psetGlobalId);
        pset.SetAttribute("Name", name);
        pset.SetAttribute("HasProperties", properties);
        var relation = Root(file, "IfcRelDefinesByProperties", relationGlobalId);
        relation.SetAttribute("RelatingPropertyDefinition", pset);
        relation.SetAttribute("RelatedObjects", new HashSet<IFCAnyHandle> { product });
    }

    internal static IFCAnyHandle Root(IFCFile file, string type) => Root(file, type, FreshGlobalId());

    internal static IFCAnyHandle Root(IFCFile file, string type, string globalId)
    {
        var handle = file.CreateInstance(type);
        handle.SetAttribute("GlobalId", globalId);
        return handle;
    }

    /// <summary>
    /// A random Guid re-encoded in the IFC GlobalId form.
    /// </summary>
    internal static string FreshGlobalId() => IfcGuidEncoder.ToIfcGuid(Guid.NewGuid());

    internal static string Text(IFCAnyHandle handle, string attribute)
    {
        var value = handle.GetAttribute(attribute);
        return value.HasValue ? value.AsString() : "";
    }

    internal static bool IsType(IFCAnyHandle handle, string type) =>
        string.Equals(handle.TypeName, type, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Aggregate entries that are not IFCData are skipped before each is read as an instance.
    /// </summary>
    internal static IEnumerable<IFCAnyHandle> Items(IFCAnyHandle handle, string attribute) =>
        handle.GetAttribute(attribute).AsAggregate().OfType<IFCData>().Select(value => value.AsInstance());

    internal static double MetersPerLengthUnit(IFCFile file)
    {
        // Exactly one unit of type LENGTHUNIT must be in the project's units; zero or several both
        // throw.
        var lengthUnits = Items(file.GetInstances("IfcProject", false).Single().GetAttribute("UnitsInContext").AsInstance(), "Units")
            .Where(unit => Text(unit, "UnitType") == "LENGTHUNIT")
            .ToArray();
        if (lengthUnits.Length != 1)
            throw Refuse("The exported project has no unique length unit.");

        var unit = lengthUnits[0];
        var factor = 1d;
        // A conversion-based unit is followed one step to its base unit: a foot with
        // ValueComponent 0.3048 over an unprefixed SI metre gives 0.3048 × 1 = 0.3048.
        if (IsType(unit, "IfcConversionBasedUnit"))
        {
            var conversion = unit.GetAttribute("ConversionFactor").AsInstance();
            factor = conversion.GetAttribute("ValueComponent").AsDouble();
            unit = conversion.GetAttribute("UnitComponent").AsInstance();
        }
        // The unit must end at an SI METRE with a finite positive factor; a NaN or zero factor
        // throws.
        if (!double.IsFinite(factor) || factor <= 0d || !IsType(unit, "IfcSIUnit")
            || Text(unit, "UnitType") != "LENGTHUNIT" || Text(unit, "Name") != "METRE")
            throw Refuse("The exported length unit has no qualified positive SI meter conversion.");

        // Only no prefix, MILLI, CENTI and DECI are accepted, so a millimetre SI unit gives 1 ×
        // 0.001 = 0.001 and KILO throws.
        return factor * Text(unit, "Prefix") switch
        {
            "" => 1d,
            "MILLI" => 0.001,
            "CENTI" => 0.01,
            "DECI" => 0.1,
            _ => throw Refuse("The exported SI length prefix is not qualified."),
        };

        static InvalidOperationException Refuse(string reason) =>
            new("IFC projection requires review: " + reason);
    }

    internal static void ReplaceExport(IFCFile file, string path)
    {
        var temporary = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "FennoRa-projection-" + Guid.NewGuid().ToString("N") + ".ifc");
        try
        {
            file.Write(new IFCFileWriteOptions { FileName = temporary });
            // A missing or zero-length temporary file throws before the file is closed or the
            // export is touched.
            if (!System.IO.File.Exists(temporary) || new System.IO.FileInfo(temporary).Length == 0)
                throw new InvalidOperationException("The IFC SDK produced no projected file.");
            file.Close();
            // Overwrites the existing export; after a successful move the temporary path is gone,
            // so the cleanup below only removes leftovers from a failed write or check.
            System.IO.File.Move(temporary, path, true);
        }
        finally
        {
            if (System.IO.File.Exists(temporary))
                System.IO.File.Delete(temporary);
        }
    }
}
