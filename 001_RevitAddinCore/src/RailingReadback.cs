using System;
using System.Collections.Generic;
using System.Linq;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// Readback of a created railing: the reported type name and base offset,
/// set against what the railing command asked for.
/// </summary>
public static class RailingReadback
{
  /// <summary>
  /// Whether the railing class's reported Name is the named Type. A live
  /// name that is the written name is the design; one that is not, but
  /// that this connection did set, is that write still measured; one
  /// neither, a change made elsewhere.
  /// </summary>
  public static FieldMatch TypeMatch(string liveName, string designName,
      bool matchesLastWrite) =>
    string.IsNullOrWhiteSpace(liveName) ? FieldMatch.Unobserved :
    SameName(liveName, designName) ? FieldMatch.Design :
    matchesLastWrite ? FieldMatch.LastWrite : FieldMatch.Neither;

  /// <summary>
  /// The association the Type-class query returns: the type name under
  /// <c>name</c> and <c>type_name</c>, its family, and its category.
  /// </summary>
  public static Dictionary<string, object> TypeAssociation(
      string name, string family, string category) => new()
  {
    ["name"] = name,
    ["family"] = family,
    ["type_name"] = name,
    ["category"] = new Dictionary<string, object> { ["name"] = category }
  };

  /// <summary>
  /// The offset from level that a plain railing's measured BaseOffset must
  /// show for the authored path-Z that the command was asked to make.
  /// Commands without one flat path-Z give no expected offset.
  /// </summary>
  public static double? BaseOffsetMeters(CreateRailingCommand written,
      double? nativeOffsetMeters, double? levelElevationMeters) =>
    RailingReversePath.AuthoredFlatPathZ(written) is { } authoredZ
      ? BaseOffsetMeters(
          new RailingPathFrame(authoredZ, written.PathElevationIsAbsolute),
          nativeOffsetMeters,
          levelElevationMeters)
      : null;

  /// <summary>
  /// The expected offset is the measured BaseOffset less the level-relative path Z. An offset of
  /// 0.9 with a relative Z of 0.15 gives 0.75. A non-finite offset or an unknown relative Z gives
  /// null.
  /// </summary>
  public static double? BaseOffsetMeters(RailingPathFrame frame,
      double? nativeOffsetMeters, double? levelElevationMeters) =>
    RelativePathZ(frame, levelElevationMeters) is { } relativeZ &&
        nativeOffsetMeters is { } offset && double.IsFinite(offset)
      ? offset - relativeZ
      : null;

  public static double? RelativePathZ(
      CreateRailingCommand written, double? levelElevationMeters) =>
    PathFrame(written) is { } frame ? RelativePathZ(frame, levelElevationMeters) : null;

  /// <summary>
  /// A null command, or one without a single flat path Z, gives no frame.
  /// </summary>
  public static RailingPathFrame? PathFrame(CreateRailingCommand written) =>
    written is not null && RailingReversePath.AuthoredFlatPathZ(written) is { } z
      ? new RailingPathFrame(z, written.PathElevationIsAbsolute)
      : null;

  /// <summary>
  /// A path not marked absolute is already relative to the level. An absolute one needs a finite
  /// level elevation: authored Z 3.5 on a level at 3.0 gives 0.5.
  /// </summary>
  public static double? RelativePathZ(RailingPathFrame frame,
      double? levelElevationMeters) =>
    !frame.ElevationIsAbsolute
      ? frame.AuthoredZ
      : levelElevationMeters is { } level && double.IsFinite(level)
        ? frame.AuthoredZ - level
        : null;

  /// <summary>
  /// A blank expected name never matches, so TypeMatch falls through to LastWrite or Neither. Both
  /// names pass through RevitName.FromDsl before they are compared.
  /// </summary>
  private static bool SameName(string liveName, string expected) =>
      !string.IsNullOrWhiteSpace(expected) &&
      RevitName.FromDsl(liveName).Equals(RevitName.FromDsl(expected));
}

public readonly record struct RailingPathFrame(
    double AuthoredZ,
    bool ElevationIsAbsolute);
