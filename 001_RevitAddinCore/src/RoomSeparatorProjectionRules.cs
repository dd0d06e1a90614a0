/*
 * Classifies each room separation line as projected into the exported design, left out, or
 * refused. Most checks return a refusal message, and null means no objection. Scope picks the
 * category from phase, design option and curve shape. Separators whose curves the design cannot
 * state are gathered by UnstatableCurveFailure into one failure with Kept severity. The level and
 * identity checks judge one separator at a time. The only shared state is constants.
 */
using RevitAddin.Core.Wire;
using System.Security.Cryptography;
using System.Text;

namespace RevitAddin.Core;

public readonly record struct UnstatableSeparator(long Id, string CurveKind);

/// <summary>
/// 予測項目の規約を Revit・Web API に触れずに解く。
/// </summary>
public static class RoomSeparatorProjectionRules
{
    /// <summary>
    /// Used by On with a strict less-than, so a difference of exactly 1e-8 feet counts as apart.
    /// </summary>
    private const double ElevationToleranceFeet = 1e-8;
    public const string KeptSeverity = "Kept";
    /// <summary>
    /// MD5 gives the 16 bytes the Guid constructor needs, so every run produces the same failure id
    /// from the same fixed text.
    /// </summary>
    private static readonly string UnstatableCurveFailureId = new Guid(MD5.HashData(
        Encoding.UTF8.GetBytes("FennoRa:room-separator:unstatable-curve"))).ToString();

    /// <summary>Revit が記録した階高と分離線の端点の高さが一致しないものを拒む。</summary>
    public static string? RecordedLevelRefusal(
        long separatorId, double? recordedLevelFeet, double startZFeet, double endZFeet)
    {
        // Checks run in order (missing level, then slope, then height), so each separator gets
        // only the first refusal that applies.
        if (recordedLevelFeet is null)
        {
            return $"Separator {separatorId} records no level.";
        }
        if (!On(startZFeet, endZFeet))
        {
            return $"Separator {separatorId} is not level.";
        }
        // Comparing with the start height is enough, because the slope check has already held end
        // within tolerance of start; start 10.0, end 10.0 plus 1e-9, recorded 10.0 passes.
        return On(recordedLevelFeet.Value, startZFeet)
            ? null
            : $"Separator {separatorId} does not lie on the level Revit records for it.";
    }

    /// <summary>
    /// Being outside the export takes precedence over shape, so a secondary-option separator with
    /// Other shape is OutsideExport, never UnstatableCurve.
    /// </summary>
    public static SeparatorProjectionScope Scope(
        bool standsInExportPhase, bool inSecondaryDesignOption, SeparatorCurveShape shape) =>
        !standsInExportPhase || inSecondaryDesignOption
            ? SeparatorProjectionScope.OutsideExport
            : shape is SeparatorCurveShape.Other
                ? SeparatorProjectionScope.UnstatableCurve
                : SeparatorProjectionScope.Projected;

    /// <summary>採用済みの部屋分離線の曲線が設計に述べられない種なら拒む。</summary>
    public static string? AcceptedUnstatableRefusal(long separatorId, string curveKind, bool accepted) =>
        accepted
            ? $"Separator {separatorId} is in the accepted design, and its {curveKind} curve cannot be stated in it."
            : null;

    /// <summary>
    /// 設計に述べられなかった分離線を、曲線の種別名で括った失敗項目にまとめる。無ければ null。
    /// </summary>
    public static IfcExportFailure? UnstatableCurveFailure(IReadOnlyList<UnstatableSeparator> separators)
    {
        // Duplicate ids collapse, so two entries for separator 7 count as one line and give the
        // singular wording.
        var refused = separators.Select(separator => separator.Id).Distinct().ToArray();
        if (refused.Length == 0)
        {
            return null;
        }
        // Curve kinds are deduplicated case-sensitively and keep first-seen order, so "Arc" and
        // "arc" both appear.
        var curveKinds = string.Join(", ", separators.Select(separator => separator.CurveKind).Distinct(StringComparer.Ordinal));
        var plural = refused.Length == 1
            ? $"1 room separation line ({curveKinds}) is"
            : $"{refused.Length} room separation lines ({curveKinds}) are";
        return new IfcExportFailure
        {
            FailureId = UnstatableCurveFailureId,
            Severity = KeptSeverity,
            Description =
                $"{plural} kept unchanged in Revit and left out of the design, which states only straight and circular separators.",
            ElementIds = refused
        };
    }

    /// <summary>設計と採否台帳の一致を照合する。</summary>
    public static string? IdentityRefusal(
        long separatorId, string exportedGlobalId, ModelSnapshot? acceptedSnapshot,
        NativeCheckpointEntry? acceptedEntry, string stampedGlobalId, string? readableSourceName, string? readableUid) =>
        acceptedEntry is null
            ? string.IsNullOrEmpty(readableSourceName) && string.IsNullOrEmpty(readableUid)
                ? null
                : $"Separator {separatorId} has readable design identity without an accepted binding; measured adoption is required."
            : acceptedSnapshot is not null
                  && ElementBindingIdentity.ForSnapshot(acceptedSnapshot, acceptedEntry.SourceName).IfcGlobalId == exportedGlobalId
                  && stampedGlobalId == exportedGlobalId
                  && (string.IsNullOrEmpty(readableSourceName) || readableSourceName == acceptedEntry.SourceName)
                  && (string.IsNullOrEmpty(readableUid) || readableUid == acceptedEntry.DesignUid)
                ? null
                : $"Separator {separatorId} disagrees with its accepted identity.";

    /// <summary>
    /// Symmetric in its arguments.
    /// </summary>
    private static bool On(double left, double right) => Math.Abs(left - right) < ElevationToleranceFeet;
}
