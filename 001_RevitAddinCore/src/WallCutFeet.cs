namespace RevitAddin.Core;

/// <summary>A wall's persisted corner endpoints in internal feet plus the per-end extension along
/// X / Y in wall-local feet.</summary>
public sealed record WallCutFeet(PointXYZ CornerA, PointXYZ CornerB, double AlongX, double AlongY);
