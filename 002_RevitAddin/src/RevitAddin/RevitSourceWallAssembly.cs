/*
 * Reads, checks and writes a native stamp on a Revit element: three shared parameters holding a
 * version, a semantic entity and the encoded source assembly text, plus the element's IFC export
 * class. TryReadSource decodes that stamp. MayUpdateWall and MayUpgradeLegacyCovering pass the
 * stamp's current values to SourceWallAssemblySpec, which decides whether a change is allowed.
 * Matches compares the stamp with a spec. Stamp writes all four values and then reads them back
 * through Matches.
 */
using System;
using System.Text.Json;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using Autodesk.Revit.DB;

namespace RevitAddin;

/// <summary>Native Revit stamp carrying a wall's source assembly and IFC
/// export class through later updater passes.</summary>
internal static class RevitSourceWallAssembly
{
    internal static bool TryReadSource(Element element, out WallAssemblySource? source)
    {
        source = null;
        string? value = element.LookupParameter("FennoRa_WallAssembly_Source")?.AsString();
        // A missing or empty stamp is not an error. It returns true with a null source, so callers
        // can tell "never stamped" apart from "unreadable".
        if (string.IsNullOrEmpty(value))
        {
            return true;
        }
        try
        {
            source = JsonSerializer.Deserialize<WallAssemblySource>(
                JsonParameterText.Decode(value));
            // A payload that deserializes to null counts as a failed read, the same as malformed
            // text.
            return source != null;
        }
        catch (Exception exception) when (exception is JsonException or FormatException)
        {
            // Only JSON and format errors become false; any other exception reaches the caller.
            return false;
        }
    }

    internal static bool MayUpdateWall(
        Element wall,
        SourceWallAssemblySpec? previous,
        SourceWallAssemblySpec? target)
    {
        // Once a previous spec exists, it alone decides: the wall must still carry that spec's
        // stamp as a WallInstance, and the target is not consulted.
        if (previous is not null)
        {
            return Matches(wall, previous, "WallInstance");
        }
        if (target is null)
        {
            return true;
        }
        Autodesk.Revit.DB.Parameter? type = wall.get_Parameter(BuiltInParameter.IFC_EXPORT_ELEMENT_AS);
        // When the instance has no IFC export value of its own, the type's export setting is used
        // instead.
        if (type?.HasValue != true)
        {
            type = wall.Document.GetElement(wall.GetTypeId())?.get_Parameter(
                BuiltInParameter.IFC_EXPORT_ELEMENT_TYPE_AS);
        }
        return target.MayAttachToWall(
            wall.LookupParameter("FennoRa_WallAssembly_Version")?.AsInteger() ?? 0,
            wall.LookupParameter("FennoRa_WallAssembly_SemanticEntity")?.AsString(),
            wall.LookupParameter("FennoRa_WallAssembly_Source")?.AsString(),
            type?.HasValue ?? false,
            type?.AsString());
    }

    internal static bool MayUpgradeLegacyCovering(
        Element element,
        SourceWallAssemblySpec source)
    {
        return SourceWallAssemblySpec.MayUpgradeLegacyCovering(
            source,
            element.LookupParameter("FennoRa_WallAssembly_Version")?
                .AsInteger() ?? 0,
            element.LookupParameter("FennoRa_WallAssembly_SemanticEntity")?.AsString(),
            element.LookupParameter("FennoRa_WallAssembly_Source")?.AsString(),
            element.get_Parameter(BuiltInParameter.IFC_EXPORT_ELEMENT_AS)?.AsString());
    }

    internal static bool Matches(Element element, SourceWallAssemblySpec? source, string semantic)
    {
        return SourceWallAssemblySpec.MatchesMetadata(
            source,
            semantic,
            semantic == "WallInstance"
                ? "IfcWall"
                : "IfcCovering",
            element.LookupParameter("FennoRa_WallAssembly_Version")?.AsInteger() ?? 0,
            element.LookupParameter("FennoRa_WallAssembly_SemanticEntity")?.AsString(),
            element.LookupParameter("FennoRa_WallAssembly_Source")?.AsString(),
            element.get_Parameter(BuiltInParameter.IFC_EXPORT_ELEMENT_AS)?.AsString());
    }

    internal static void Stamp(
        Element element,
        SourceWallAssemblySpec? source,
        string semantic,
        string fallbackClass)
    {
        SharedParameterStamping.SetInt(
            element,
            "FennoRa_WallAssembly_Version",
            1);
        SharedParameterStamping.SetString(
            element,
            "FennoRa_WallAssembly_SemanticEntity",
            semantic);
        SharedParameterStamping.SetString(
            element,
            "FennoRa_WallAssembly_Source",
            source?.ParameterText ?? string.Empty);
        // Without a source, the caller's fallbackClass is written, and the empty source text is
        // stored.
        string ifcClass = source?.IfcExportClass ?? fallbackClass;
        RevitIfcExportClass.Stamp(element, ifcClass);
        // Reading the stamp back catches writes that Revit dropped or refused, so a failed stamp
        // throws rather than leaving the element half-stamped.
        if (!Matches(element, source, semantic))
        {
            throw new InvalidOperationException(
                "The native element could not retain its source assembly and IFC class metadata.");
        }
    }
}
