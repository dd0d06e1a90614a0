// Stand-in for Revit's API (Autodesk.Revit.DB): element ownership in workshared documents. The host stand-in has
// one user and no central model, so the current user owns what they check out.
namespace Autodesk.Revit.DB;

public static partial class WorksharingUtils
{
    private static readonly HashSet<(Document, long)> s_owned = new();

    public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId) =>
        s_owned.Contains((document, elementId.Value)) ? CheckoutStatus.OwnedByCurrentUser : CheckoutStatus.NotOwned;

    public static WorksharingTooltipInfo GetWorksharingTooltipInfo(Document document, ElementId elementId) =>
        new() { Owner = GetCheckoutStatus(document, elementId) == CheckoutStatus.OwnedByCurrentUser ? Environment.UserName : "" };

    public static ICollection<ElementId> CheckoutElements(Document document, ICollection<ElementId> elementIds)
    {
        foreach (var id in elementIds) s_owned.Add((document, id.Value));
        return elementIds.ToList();
    }
}
