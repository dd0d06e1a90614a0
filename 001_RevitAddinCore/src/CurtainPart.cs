namespace RevitAddin.Core;

public enum CurtainPart
{
    Panel,
}
