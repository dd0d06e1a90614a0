// Stand-in for Revit's API (Autodesk.Revit.DB): view templates made from views, and the work plane display.
namespace Autodesk.Revit.DB;

public partial class View
{
    /// <summary>A template copying this view's display settings (a new view element marked IsTemplate).</summary>
    public View CreateViewTemplate()
    {
        var template = (View)Activator.CreateInstance(GetType(), nonPublic: true)!;
        Document.AddElement(template);
        foreach (var key in new[] { "ViewType", "DetailLevel", "DisplayStyle", "Scale", "ArePointCloudsHidden" })
            if (Data.TryGetValue(key, out var value)) template.Set(key, value);
        template.Set("Name", UniqueName(Document, Name + " Template"));
        template.Set("IsTemplate", true);
        return template;
    }

    public void HideActiveWorkPlane() => Set("WorkPlaneVisible", false);
    public void ShowActiveWorkPlane() => Set("WorkPlaneVisible", true);
}
