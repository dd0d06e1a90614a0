/*
 * Builds the key-value description of an opening type. The name is always present, and each other
 * field is added only when it holds a usable value, so callers never see empty placeholders for
 * unknown data.
 */
namespace RevitAddin.Core;

using System.Text.Json;

public static class OpeningTypeAssociation
{
    public static Dictionary<string, object?> Build(
        string name,
        double? widthMeters,
        double? heightMeters,
        string? operation = null,
        int? panelCount = null,
        (string Partitioning, IReadOnlyList<string> Panels)? windowLayout = null,
        string? kind = null)
    {
        var association = new Dictionary<string, object?> { ["name"] = name };
        // A width of zero or below counts as unknown and is left out, just like null.
        if (widthMeters is { } width && width > 0)
        {
            association["width"] = width;
        }

        if (heightMeters is { } height && height > 0)
        {
            association["height"] = height;
        }

        // Only write what we actually know. An unknown field is left out.
        if (!string.IsNullOrWhiteSpace(operation))
        {
            association["operation"] = operation;
        }

        // A panel count below one is dropped, so one is the smallest value ever written.
        if (panelCount is { } panels && panels >= 1)
        {
            association["panel_count"] = panels;
        }

        if (DoorKinds.IsKnown(kind))
        {
            association["kind"] = kind;
        }

        if (windowLayout is { } layout)
        {
            // Both keys are written together; a missing partitioning is written as a JSON null.
            association["partitioning"] = (object?)layout.Partitioning ?? JsonSerializer.SerializeToElement<object?>(null);
            // ToArray copies the panels, so later edits to the caller's list do not reach this
            // dictionary.
            association["panels"] = layout.Panels.ToArray();
        }

        return association;
    }
}
