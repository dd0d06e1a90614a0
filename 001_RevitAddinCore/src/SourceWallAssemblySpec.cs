using RevitAddin.Core.Wire;
using System.Text.Json;

namespace RevitAddin.Core;

/// The native Revit-side meaning of the private V1 wall-assembly metadata.
/// Callers keep ownership of when wall metadata should be written or read;
/// this type owns the two facts Revit must agree on: the exact stamps and the
/// compatible native subclass. Keeping those together avoids two independent
/// validators treating the same wall as managed or unmanaged.
public sealed record SourceWallAssemblySpec(
    string ParameterText,
    string? IfcExportClass)
{
    public const string VersionParameter = "FennoRa_WallAssembly_Version";
    public const string SemanticParameter = "FennoRa_WallAssembly_SemanticEntity";
    public const string SourceParameter = "FennoRa_WallAssembly_Source";

    /// <summary>
    /// True only for the three stamp names above, compared exactly and case-sensitively.
    /// </summary>
    public static bool IsMetadataParameter(string name)
        => name == VersionParameter
            || name == SemanticParameter
            || name == SourceParameter;

    /// The single wall-reuse guard. Current metadata must match all identity
    /// fields; the historical empty metadata is accepted only when its weaker
    /// class evidence matches the requested native authority.
    public bool MayAttachToWall(
        int version,
        string? semantic,
        string? source,
        bool hasClass,
        string? liveClass)
    {
        // Current stamps need version exactly 1 and semantic "WallInstance". The live class must
        // equal this spec's class, or "IfcWall" when the spec has none.
        if (MatchesMetadata(
                this,
                "WallInstance",
                "IfcWall",
                version,
                semantic,
                source,
                liveClass))
            return true;
        // Any partial stamp is rejected. Only fully empty legacy metadata (version 0, no semantic,
        // no source) falls through.
        if (version != 0
            || !string.IsNullOrEmpty(semantic)
            || !string.IsNullOrEmpty(source))
            return false;
        // Legacy metadata with no recorded class is accepted. Otherwise the class must equal the
        // spec's class, defaulting to "IfcWall".
        return !hasClass || liveClass == (IfcExportClass ?? "IfcWall");
    }

    /// Existing live walls must carry their exact metadata before Revit mutates
    /// or reattaches them. The one exception restores the historical editor
    /// address by searching exactly the previously fabricated semantic class.
    public static bool MayUpgradeLegacyCovering(
        SourceWallAssemblySpec? source,
        int version,
        string? semantic,
        string? liveSource,
        string? liveClass)
        => source is null
            && version == 0
            && string.IsNullOrEmpty(semantic)
            && string.IsNullOrEmpty(liveSource)
            && liveClass == "IfcCovering";

    /// <summary>
    /// A null or empty live source matches a null spec, because both sides fall back to an empty
    /// string.
    /// </summary>
    public static bool MatchesMetadata(
        SourceWallAssemblySpec? source,
        string semantic,
        string fallbackClass,
        int version,
        string? liveSemantic,
        string? liveSource,
        string? liveClass)
        => version == 1
            && liveSemantic == semantic
            && (liveSource ?? "") == (source?.ParameterText ?? "")
            && liveClass == (source?.IfcExportClass ?? fallbackClass);

    /// <summary>
    /// A null source gives a null spec. The parameter text is the serialized source passed through
    /// JsonParameterText.Encode, and a null class stays null.
    /// </summary>
    public static SourceWallAssemblySpec? Of(WallAssemblySource? source)
        => source is not null
            ? new(
                JsonParameterText.Encode(
                    JsonSerializer.Serialize(source)),
                source.IfcExportClass?.ToString())
            : null;

    /// Native layer walls and hosted coverings are intentionally stricter than
    /// the generic console subclass probe: only IfcWallStandardCase can carry
    /// layer sets, and only bare IfcWall is a valid SAVA-patch host.
    public static bool HasCompatibleNativeClass(IElementCommand command)
        => command switch {
            CreateWallCommand { AssemblySource.IfcExportClass: "IfcWallStandardCase" } wall
                => wall.ElevationProfile is null
                    && wall.Layers.Count > 0
                    && wall.PointOnArcMeters is null
                    && wall.EllipseMeters is null,
            CreateWallHostedCoveringCommand {
                // A standard-case covering needs a patch with no outline, no openings and no
                // column face; a null Patch makes it incompatible. Arms are tried in order, so
                // only an exact "IfcWall" class reaches the next arm. Any other command or class
                // is accepted.
                AssemblySource.IfcExportClass: "IfcWallStandardCase"
            } hosted
                => hosted.Patch is { Outline.Count: 0, Openings.Count: 0, ColumnFace: null }
                    && hosted.Layers.Count > 0
                    && hosted.HostFrame is
                        { PointOnArcMeters: null, EllipseMeters: null },
            CreateWallHostedCoveringCommand { AssemblySource.IfcExportClass: "IfcWall" } hosted
                => hosted.Patch is not null,
            _ => true,
        };
}
