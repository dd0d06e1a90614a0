using System.Text.Json.Serialization;

namespace RevitAddin.Core;

/// <summary>
/// Host facts reported to the widget: the running Revit version and the
/// active document's title, serialised with snake_case property names.
/// </summary>
public sealed record HostInfo(
    [property: JsonPropertyName("revit_version")] string RevitVersion,
    [property: JsonPropertyName("active_document_title")] string ActiveDocumentTitle);
