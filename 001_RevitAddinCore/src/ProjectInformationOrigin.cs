namespace RevitAddin.Core;

public enum ProjectInformationOrigin
{
    Opened,
}
