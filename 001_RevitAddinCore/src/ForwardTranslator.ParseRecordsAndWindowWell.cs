/*
 * Holds the record types used while reading wire entities, two weak-keyed lookup tables, and the
 * conversion of a wire window well into a CreateWindowWellCommand. TryParseWindowWell returns null
 * for a well with no origin or a non-positive projection or width. Otherwise it fills missing
 * measurements with defaults and derives the well's bottom elevation from the origin height, sill
 * height and depth below sill.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Path = System.IO.Path;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

public static partial class ForwardTranslator
{
  public readonly record struct DroppedEntity(string Name, string Type, bool TypeSupported, string? ReadError = null)
  {
    public string Name { get; init; } = Name;
    public string Type { get; init; } = Type;
    public bool TypeSupported { get; init; } = TypeSupported;

    // Non-null when the element's content could not be read, so a drop
    // for this reason points at corrupt content rather than at a type
    // the spike set never modelled.
    public string? ReadError { get; init; } = ReadError;
  }

  internal sealed record EntityDataRead(WireEntityData? Data, string? Error, bool TypeKnown = true);

  private readonly record struct StairFlightFields(
    FlightPlacement? Placement, bool IsStraight, RevitAddin.Core.Wire.Length Width,
    RevitAddin.Core.Wire.Length TreadDepth, long RiserCount, RevitAddin.Core.Wire.Length NosingProjection,
    RevitAddin.Core.Wire.RiserKind? RiserKind, RevitAddin.Core.Wire.Level BaseLevel,
    RevitAddin.Core.Wire.Level TopLevel, StairFlightIdentity Identity);

  private readonly partial record struct FlightPlacement(
    double OriginXMeters, double OriginYMeters, double OriginZMeters,
    double DirectionX, double DirectionY, double CenterXMeters, double CenterYMeters,
    double InnerRadiusMeters, double StartAngleRadians, double SweepAngleRadians);

  private readonly record struct LevelRead(LevelSpec? Spec, HeldOutLevel? HeldOut)
  {
    public LevelSpec? Spec { get; init; } = Spec;
    public HeldOutLevel? HeldOut { get; init; } = HeldOut;
  }

  /// <summary>
  /// ConditionalWeakTable holds each value only while its snapshot key is alive, so entries go away
  /// with their snapshot without explicit removal.
  /// </summary>
  private static readonly ConditionalWeakTable<RevitAddin.Core.Wire.ModelSnapshot, IReadOnlyDictionary<string, IElementCommand>> CommandsByDesign = new();

  private static readonly ConditionalWeakTable<WireEntity, EntityDataRead> EntityDataReads = new();

  /// <summary>
  /// A null list gives an empty result, OfType drops null points, and a missing Z becomes 0.
  /// </summary>
  private static IReadOnlyList<PointXYZ> ReliefPoints(IReadOnlyList<RevitAddin.Core.Wire.PlacementPoint> points)
  {
    return (points ?? Array.Empty<RevitAddin.Core.Wire.PlacementPoint>())
      .OfType<RevitAddin.Core.Wire.PlacementPoint>()
      .Select(point => new PointXYZ(point.X, point.Y, point.Z ?? 0d))
      .ToList();
  }

  public static CreateWindowWellCommand? TryParseWindowWell(string name, RevitAddin.Core.Wire.WindowWell data)
  {
    ArgumentNullException.ThrowIfNull(data);

    var origin = data.Origin;
    if (origin is null)
      return null;

    var projection = data.Projection?.Value ?? 0d;
    var width = data.Width?.Value ?? 0d;
    // A missing projection or width defaults to 0 and so fails this check. The method returns null
    // here instead of throwing.
    if (projection <= 0d || width <= 0d)
      return null;

    var depthBelowSill = data.DepthBelowSill?.Value ?? 0d;
    var sillHeight = data.SillHeight?.Value ?? 0d;
    // With origin Z 2.0, sill height 0.9 and depth below sill 1.2, the bottom elevation is 2.0 +
    // 0.9 - 1.2 = 1.7.
    var bottomElevation = (origin.Z ?? 0d) + sillHeight - depthBelowSill;

    return new CreateWindowWellCommand(
      name,
      origin.X,
      origin.Y,
      ElevationOf(data.Level) ?? 0d,
      projection,
      width,
      depthBelowSill,
      sillHeight,
      bottomElevation,
      data.FloorThickness?.Value ?? 0.1,
      data.HasGrate ?? false,
      LevelRefOf(data.Level));
  }
}
