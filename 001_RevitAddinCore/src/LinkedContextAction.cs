namespace RevitAddin.Core;

public enum LinkedContextAction
{
    Upload,
    Attach,
    Export,
}
