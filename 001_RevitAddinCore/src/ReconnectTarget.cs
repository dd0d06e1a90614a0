namespace RevitAddin.Core;

public enum ReconnectTarget
{
    Previous,
    New,
}
