namespace RevitAddin.Core;

public enum ProjectInformationOrigin
{
    Opened,
    TemplateDefault,
    OpenedModel = Opened,
}
