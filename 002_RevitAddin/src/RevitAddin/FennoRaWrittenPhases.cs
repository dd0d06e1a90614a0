// FennoRaWrittenPhases.cs — the phase-naming markers FennoRa writes onto an
// element it models.
//
// The markers are kept in an extensible storage entity on the element rather than in
// a parameter, because a parameter definition would have to be declared and bound in
// the document first. Elements FennoRa never wrote carry nothing; they read back as
// null.
//
// Writing back over a value that is already there still writes again.
//
// reserved schema id: 5E3B9C21-7A4D-4F86-B1E2-93C0D7A64F18

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using RevitAddin.Core;

namespace RevitAddin;

internal static class FennoRaWrittenPhases
{
    /// <summary>
    /// Must stay fixed: markers already written are found only under this GUID.
    /// </summary>
    internal static readonly Guid SchemaGuid = new("5E3B9C21-7A4D-4F86-B1E2-93C0D7A64F18");
    private const string CreatedField = "PhaseCreated";
    private const string DemolishedField = "PhaseDemolished";

    // The phase names an element carries, or null where it carries none of this
    // schema's markers at all. An element with one marker and not the other is read
    // all the same; the missing one reads as null.
    internal static PhaseNames? Read(Element element)
    {
        // Reading never creates the schema; where none is registered yet, every element reads as
        // carrying no markers.
        Schema? schema = Schema.Lookup(SchemaGuid);
        if (schema is null) return null;

        Entity entity = element.GetEntity(schema);
        if (entity is null || !entity.IsValidObject || !entity.IsValid()) return null;

        return new PhaseNames(
            Named(entity.Get<string>(CreatedField)),
            Named(entity.Get<string>(DemolishedField)));
    }

    internal static void Write(Element element, PhaseNames written)
    {
        // A new entity replaces whatever the element held under this schema, so both fields are
        // always written together.
        var entity = new Entity(GetOrCreateSchema());
        // A null name is stored as an empty string, and Named turns it back into null on read.
        entity.Set(CreatedField, written.Created ?? "");
        entity.Set(DemolishedField, written.Demolished ?? "");
        element.SetEntity(entity);
    }

    /// <summary>
    /// An empty stored value and a missing name read back the same, as null.
    /// </summary>
    private static string? Named(string value) => value.Length > 0 ? value : null;

    private static Schema GetOrCreateSchema()
    {
        Schema? existing = Schema.Lookup(SchemaGuid);
        // An existing schema is reused as it is, so these field names and types must match the
        // ones registered under this GUID.
        if (existing is not null) return existing;

        var builder = new SchemaBuilder(SchemaGuid);
        builder.SetSchemaName("FennoRaWrittenPhases");
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.SetVendorId("FennoRa");

        builder.AddSimpleField(CreatedField, typeof(string));
        builder.AddSimpleField(DemolishedField, typeof(string));

        return builder.Finish();
    }
}
