namespace RevitAddin.Core;

public enum RailSideKind
{
    Open,
    WallFlush,
}
