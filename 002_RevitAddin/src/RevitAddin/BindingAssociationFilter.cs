using Autodesk.Revit.DB;

namespace RevitAddin;

/// <summary>
/// Selects the elements bound to one element by the given association. It is handed to Revit as
/// the native filter that reads the same binding.
/// </summary>
internal sealed class BindingAssociationFilter(ElementIntegrityCapture association, ElementId boundTo)
{
    internal ElementIntegrityCapture Association { get; } = association;
    internal ElementId BoundTo { get; } = boundTo;

    /// <summary>A view-bound association is view ownership.</summary>
    public static implicit operator ElementFilter(BindingAssociationFilter filter) => filter.Association switch
    {
        ElementIntegrityCapture.ViewBound => new ElementOwnerViewFilter(filter.BoundTo),
        _ => throw new ArgumentOutOfRangeException(nameof(filter), filter.Association, "No native filter reads this association."),
    };
}
