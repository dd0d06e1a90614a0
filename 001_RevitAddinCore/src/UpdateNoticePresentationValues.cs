namespace RevitAddin.Core;

/// <summary>
/// What the "updating" notice shows (see <see cref="UpdateNoticeVisibility"/>). Declared in this
/// file because UpdateNoticePresentation.cs holds the visibility rule and the pace types.
/// </summary>
public enum UpdateNoticePresentation
{
    Hidden,
    Updating,
    Updated,
}
