namespace RevitAddin.Core;

public enum ReverseZFrame
{
    PointVerbatim,
    PointWorldRelative,
    LineWorldRelative,
    Bespoke,
    Opening,
    Verbatim = PointVerbatim,
    LevelRelativeLine = LineWorldRelative,
    LevelRelativePoint = PointWorldRelative,
}
