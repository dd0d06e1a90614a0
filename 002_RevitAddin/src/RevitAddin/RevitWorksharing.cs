using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// Per-element workshared-ownership policy for the shared-path publisher.
/// A foreign workset owner's element must not be written, and a grouped element
/// refuses a shared-parameter write.
///
/// `GetCheckoutStatus` raises on a non-worksharing document, so the checkout probe
/// sits behind `Document.IsWorkshared`.
internal static class RevitWorksharing
{
    /// The publisher's verdict for a stamp or teardown write on `element`: `OwnedElsewhere`
    /// when another user has it checked out, `Grouped` when it is a group member,
    /// `Writable` when the write may proceed.
    public static StampTarget WriteRefusal(Document document, Element element)
    {
        // Ownership is tested before grouping, so a grouped element checked out by someone else
        // reports OwnedElsewhere.
        if (HeldByAnotherUser(document, element.Id))
        {
            return StampTarget.ForeignHeld;
        }
        return element.GroupId != ElementId.InvalidElementId ? StampTarget.NativeGroupMember : StampTarget.Writable;
    }

    /// Whether a workshared `document` has `elementId` checked out by a different user.
    public static bool HeldByAnotherUser(Document document, ElementId elementId)
    {
        // A non-workshared document never reports an element as held.
        return document.IsWorkshared
               && WorksharingUtils.GetCheckoutStatus(document, elementId) == CheckoutStatus.OwnedByOtherUser;
    }
}
