namespace RevitAddin.Core;

public enum OpeningHostKind
{
    Roof,
}
