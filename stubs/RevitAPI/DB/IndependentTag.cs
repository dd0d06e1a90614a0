// Stand-in for Revit's API (Autodesk.Revit.DB): a tag of an element in a view, with an optional leader.
namespace Autodesk.Revit.DB;

public partial class IndependentTag : Element
{
    protected IndependentTag() { }

    public static IndependentTag Create(Document document, ElementId symbolId, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader,
        TagOrientation tagOrientation, XYZ pnt)
    {
        if (document.GetElement(ownerDBViewId) is not Autodesk.Revit.DB.View) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a view.");
        if (document.GetElement(referenceToTag.ElementId) is not { } tagged) throw new Autodesk.Revit.Exceptions.ArgumentException("The reference does not resolve.");
        var tag = document.AddElement(new IndependentTag(), tagged.Get<long?>("Category") switch
        {
            (long)BuiltInCategory.OST_Doors => BuiltInCategory.OST_DoorTags,
            (long)BuiltInCategory.OST_Windows => BuiltInCategory.OST_WindowTags,
            (long)BuiltInCategory.OST_Rooms => BuiltInCategory.OST_RoomTags,
            _ => BuiltInCategory.OST_GenericModel,
        });
        tag.Data["TypeId"] = symbolId;
        tag.Data["Name"] = document.GetElement(symbolId)?.Name ?? "Tag";
        tag.Data["OwnerViewId"] = ownerDBViewId;
        tag.Data["Tagged"] = new[] { tagged.Id };
        tag.Data["HasLeader"] = addLeader;
        tag.Data["Orientation"] = tagOrientation;
        tag.Data["Head"] = pnt;
        return tag;
    }

    public bool HasLeader { get => Get<bool>("HasLeader"); set => Set("HasLeader", value); }
    public LeaderEndCondition LeaderEndCondition { get => Get<LeaderEndCondition?>("LeaderEnd") ?? LeaderEndCondition.Attached; set => Set("LeaderEnd", value); }
    public TagOrientation TagOrientation { get => Get<TagOrientation?>("Orientation") ?? TagOrientation.Horizontal; set => Set("Orientation", value); }
    public XYZ TagHeadPosition { get => Get<XYZ>("Head") ?? XYZ.Zero; set => Set("Head", value); }
    public bool IsOrphaned => GetTaggedLocalElementIds().Count == 0;
    public View? View => Document.GetElement(OwnerViewId) as View;

    public ISet<ElementId> GetTaggedLocalElementIds()
        => (Get<ElementId[]>("Tagged") ?? Array.Empty<ElementId>()).Where(id => Document.GetElement(id) is not null).ToHashSet();

    public IList<Reference> GetTaggedReferences()
        => GetTaggedLocalElementIds().Select(id => new Reference(Document.GetElement(id)!)).ToList();

    /// <summary>
    /// The reference is ignored here: one leader end and one elbow serve every tagged reference,
    /// whereas Revit keeps them per reference.
    /// </summary>
    public XYZ GetLeaderEnd(Reference referenceTagged) => Get<XYZ>("LeaderEndPoint") ?? Document.GetElement(referenceTagged.ElementId)?.ExtentPoints().FirstOrDefault() ?? TagHeadPosition;
    public void SetLeaderEnd(Reference referenceTagged, XYZ end) => Set("LeaderEndPoint", end);
    public bool HasLeaderElbow(Reference referenceTagged) => Get<XYZ>("Elbow") is not null;
    public XYZ GetLeaderElbow(Reference referenceTagged) => Get<XYZ>("Elbow") ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The leader has no elbow.");
    public void SetLeaderElbow(Reference referenceTagged, XYZ elbow) => Set("Elbow", elbow);
    internal override bool DependsOn(ElementId id) => id == OwnerViewId || (Get<ElementId[]>("Tagged") ?? Array.Empty<ElementId>()).Contains(id);
}
