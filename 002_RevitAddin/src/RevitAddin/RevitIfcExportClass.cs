using Autodesk.Revit.DB;

namespace RevitAddin;

/// <summary>Stamp and verify the native IFCExportAs string that controls
/// Revit's IFC entity selection.</summary>
internal static class RevitIfcExportClass
{
    /// <summary>Throws when the native element does not retain the value, or
    /// retains it read-only.</summary>
    internal static void Stamp(Element element, string value)
        => StampText(element, BuiltInParameter.IFC_EXPORT_ELEMENT_AS, value, "IFC export class");

    /// <summary>The native IFC predefined type, with the same
    /// stamp-then-confirm check.</summary>
    internal static void StampPredefinedType(Element element, string value)
        => StampText(element, BuiltInParameter.IFC_EXPORT_PREDEFINEDTYPE, value, "IFC predefined type");

    private static void StampText(Element element, BuiltInParameter which, string value, string noun)
    {
        var parameter = element.get_Parameter(which);
        // The value is only written when the parameter is writable text. Otherwise the read-back
        // below decides.
        if (parameter is { IsReadOnly: false, StorageType: StorageType.String })
            parameter.Set(value);
        // A missing parameter reads back null and is refused.
        if (parameter?.AsString() != value)
            throw new InvalidOperationException(
                $"The native element could not retain its {noun}.");
    }

    /// <summary>
    /// The predicate holds only when Set succeeds and the read-back matches. A null read-back is
    /// compared as empty.
    /// </summary>
    internal static Func<Parameter, bool> Holds(string value)
        => parameter => parameter.StorageType == StorageType.String
            && parameter.Set(value)
            && (parameter.AsString() ?? string.Empty) == value;
}
