namespace RevitAddin.Core;

/// <summary>
/// One run of a railing centerline, in metres: a start, an end and, for an
/// arc, a midpoint.
/// </summary>
public sealed record RailingSegment(
  PointXYZ Start,
  PointXYZ End,
  PointXYZ? Midpoint = null)
{
  /// <summary>
  /// The same run carried through a mapping <paramref name="transform" />:
  /// every point rides the one mapping.
  /// </summary>
  public RailingSegment Map(System.Func<PointXYZ, PointXYZ> transform) => new(
    transform(Start),
    transform(End),
    Midpoint is { } midpoint ? transform(midpoint) : null);
}
