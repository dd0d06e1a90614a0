namespace RevitAddin.Core;

/// <summary>
/// What the "updating" notice shows (UpdateNoticeVisibility decides). This file is named apart because
/// UpdateNoticePresentation.cs, named after this type, holds the classes that use it.
/// </summary>
public enum UpdateNoticePresentation
{
    Hidden,
    Updating,
    Updated,
}
