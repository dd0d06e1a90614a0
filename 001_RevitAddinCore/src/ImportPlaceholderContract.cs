// The reserved `FennoRa_ImportPlaceholder` Type property set's add-in-side contract.
//
// The property set marks a Wire.FamilyInstance as an import placeholder and says whether it is a box
// or a mesh. It rides in `CreateImportPlaceholderCommand.PropertiesJson`.
//
// ExportPayload flattens it for export: the decoded `Payload`, the marker's other members, the
// element's other property sets under `PropertySets`, a `Category` fallback from the command, and the
// placement in meters and radians with Z measured from elevation zero.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RevitAddin.Core;

/// <summary>
/// Static helpers that recognize the placeholder marker set on an element and flatten a placeholder
/// command into one export object.
/// </summary>
public static class ImportPlaceholderContract
{
    public const string PsetName = "FennoRa_ImportPlaceholder";

    /// <summary>
    /// Only the presence of the marker key is checked, not its contents; a null family throws, and
    /// a family with null PropertySets counts as unmarked.
    /// </summary>
    public static bool HasMarker(Wire.FamilyInstance family)
    {
        ArgumentNullException.ThrowIfNull(family);
        return family.PropertySets?.ContainsKey(PsetName) ?? false;
    }

    public static bool IsBox(IReadOnlyDictionary<string, JsonElement>? marker) => HasGeometry(marker, "box");

    public static bool IsMesh(IReadOnlyDictionary<string, JsonElement>? marker) => HasGeometry(marker, "mesh");

    /// <summary>
    /// Both tests are strict: IsPlaceholder must be the JSON literal true, not the string "true",
    /// and Geometry must be a string equal to the kind under ordinal comparison, so "Box" does not
    /// match "box".
    /// </summary>
    private static bool HasGeometry(IReadOnlyDictionary<string, JsonElement>? marker, string kind) =>
        marker != null
        && marker.TryGetValue("IsPlaceholder", out var isPlaceholder)
        && isPlaceholder.ValueKind == JsonValueKind.True
        && marker.TryGetValue("Geometry", out var geometry)
        && geometry.ValueKind == JsonValueKind.String
        && geometry.GetString() == kind;

    /// <summary>
    /// PropertiesJson must parse to an object whose marker entry is itself an object; otherwise the
    /// null-forgiving accesses or AsObject throw rather than return a partial payload.
    /// </summary>
    public static string ExportPayload(CreateImportPlaceholderCommand command, ImportPlaceholderFrame frame)
    {
        var propertySets = JsonNode.Parse(command.PropertiesJson)!.AsObject();
        var marker = propertySets[PsetName]!.AsObject();

        // Payload holds an encoded string that must decode to a JSON object; if the member is
        // missing or not a value, the marker's other members start from an empty object.
        var payload = marker["Payload"] is JsonValue encoded
            ? DecodePayload(encoded.GetValue<string>())
            : new JsonObject();

        // Marker members are written after the decoded payload, so on a shared key the marker's
        // value wins; DeepClone is needed because a node can belong to only one parent.
        foreach (var entry in marker.Where(entry => entry.Key != "Payload"))
        {
            payload[entry.Key] = entry.Value?.DeepClone();
        }

        var sourceCategory = command.SourceCategory;
        if (sourceCategory != null)
        {
            var category = payload["Category"] as JsonValue;
            // The command's category fills in only when the payload's Category is absent, not a
            // string, or blank, so "  " is replaced while "Walls" is kept.
            if (category == null || !category.TryGetValue<string>(out var categoryText) || string.IsNullOrWhiteSpace(categoryText))
            {
                payload["Category"] = sourceCategory;
            }
        }

        var otherSets = new JsonObject();
        foreach (var entry in propertySets.Where(entry => entry.Key != PsetName))
        {
            otherSets[entry.Key] = entry.Value?.DeepClone();
        }

        payload["PropertySets"] = otherSets;

        // Passing a zero level elevation makes the Z from ReadPlacement relative to elevation zero
        // instead of the level. The original width is kept, so a reflected box still shifts its
        // origin correctly.
        var placement = ImportPlaceholderGeometry.ReadPlacement(frame, command with { LevelElevationMeters = 0d });
        // A box exports its three dimensions under the Box prefix; a mesh exports only its
        // rejected-face count. Both then get the same six placement keys, such as BoxOriginXM or
        // MeshRotationZRad.
        var prefix = command.Mesh is null ? "Box" : "Mesh";
        if (command.Mesh is null)
        {
            payload["BoxWidthM"] = command.WidthMeters;
            payload["BoxDepthM"] = command.DepthMeters;
            payload["BoxHeightM"] = command.HeightMeters;
        }
        else
        {
            payload["MeshRejectedFaceCount"] = command.Mesh.RejectedFaces.Length;
        }

        payload[prefix + "OriginXM"] = placement.Location.X;
        payload[prefix + "OriginYM"] = placement.Location.Y;
        payload[prefix + "OriginZM"] = placement.Location.Z;
        payload[prefix + "RotationXRad"] = placement.Rotation.X;
        payload[prefix + "RotationYRad"] = placement.Rotation.Y;
        payload[prefix + "RotationZRad"] = placement.Rotation.Z;
        return payload.ToJsonString();
    }

    private static JsonObject DecodePayload(string payload) =>
        JsonNode.Parse(JsonParameterText.Decode(payload))!.AsObject();
}
