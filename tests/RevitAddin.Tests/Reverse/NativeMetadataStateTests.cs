/*
 * A schema with public read and write access is registered twice under fresh GUIDs, one as another
 * application's data and one as the add-in's own, and both are stored on a level. ReadStorage
 * reads the element's storage, skipping the schemas whose GUIDs are passed as writable, and the
 * result is serialized to JSON. A change to the add-in's own schema therefore leaves the reading
 * unchanged, while a change to the other schema alters it.
 */
using System.Text.Json;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Xunit;

namespace RevitAddin.Tests.Reverse;

/// <summary>
/// The storage reading native preservation compares before and after a write: data another
/// application keeps on an element is part of it, the add-in's own writable schemas are not.
/// </summary>
public sealed class NativeMetadataStateTests
{
    private static Schema ForeignSchema(string name)
    {
        // A new GUID on each call makes the two schemas distinct despite their identical layout.
        var builder = new SchemaBuilder(Guid.NewGuid());
        builder.SetSchemaName(name);
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.SetVendorId("Other");
        builder.AddSimpleField("note", typeof(string));
        return builder.Finish();
    }

    private static void Store(Document document, Element element, Schema schema, string note)
    {
        using var transaction = new Transaction(document, "note");
        transaction.Start();
        var entity = new Entity(schema);
        entity.Set("note", note);
        element.SetEntity(entity);
        transaction.Commit();
    }

    private static string Reading(Element element, params Guid[] writable)
        => JsonSerializer.Serialize(RevitNativeMetadataState.ReadStorage(element, writable.ToHashSet()));

    [Fact]
    public void AChangeToAnotherApplicationsDataShowsWhileTheAddinsOwnSchemaIsLeftOut()
    {
        var document = new Application().NewProjectDocument(UnitSystem.Metric);
        var level = new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().First();
        Schema foreign = ForeignSchema("OtherAppNotes"), own = ForeignSchema("AddinOwnNotes");
        Store(document, level, foreign, "kept");
        Store(document, level, own, "first");
        string before = Reading(level, own.GUID);

        // Only the excluded schema's note changes here, so the reading must stay identical.
        Store(document, level, own, "second");
        Assert.Equal(before, Reading(level, own.GUID));

        Store(document, level, foreign, "changed");
        string after = Reading(level, own.GUID);
        Assert.NotEqual(before, after);
        Assert.Contains("changed", after);
        // "second" is absent because the own schema is skipped entirely, not just its changes.
        Assert.DoesNotContain("second", after);
    }
}
