// Stand-in for Revit's API (Autodesk.Revit.DB): a value kept in an element's state that the stand-in's
// document file writes itself (each implementer also has `internal static object ReadStored(JsonElement)`).
namespace Autodesk.Revit.DB;

internal interface IStoredValue
{
    void WriteStored(System.Text.Json.Utf8JsonWriter writer);
}
