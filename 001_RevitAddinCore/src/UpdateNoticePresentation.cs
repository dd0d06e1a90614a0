namespace RevitAddin.Core;

public enum UpdateNoticePresentation
{
    Hidden,
    Updating,
    Updated,
}
