namespace RevitAddin.Core;

public enum RebuildRule
{
    Never,
    ByField,
    Always,
    Conditional,
}
