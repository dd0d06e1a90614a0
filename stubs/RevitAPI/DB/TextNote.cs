// Stand-in for Revit's API (Autodesk.Revit.DB): a text note in a view.
namespace Autodesk.Revit.DB;

public partial class TextNote : Element
{
    protected TextNote() { }

    internal override Type? TypeClass => typeof(TextNoteType);

    public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId)
    {
        if (document.GetElement(viewId) is not View) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a view.");
        if (document.GetElement(typeId) is not TextNoteType type) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a text note type.");
        if (string.IsNullOrEmpty(text)) throw new Autodesk.Revit.Exceptions.ArgumentException("The text is empty.");
        var note = document.AddElement(new TextNote(), BuiltInCategory.OST_TextNotes);
        note.Data["TypeId"] = type.Id;
        note.Data["Name"] = type.Name;
        note.Data["OwnerViewId"] = viewId;
        note.Data["Coord"] = position;
        note.Data["Text"] = text;
        return note;
    }

    public string Text { get => Get<string>("Text") ?? string.Empty; set => Set("Text", value); }
    public XYZ Coord { get => Get<XYZ>("Coord") ?? XYZ.Zero; set => Set("Coord", value); }
    internal override IEnumerable<XYZ> ExtentPoints() { yield return Coord; }
}

public partial class TextNoteType : ElementType
{
    protected TextNoteType() { }
}
