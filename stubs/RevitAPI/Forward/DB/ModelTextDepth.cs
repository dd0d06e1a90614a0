// Stand-in for Revit's API (Autodesk.Revit.DB): model text's text and depth.
namespace Autodesk.Revit.DB;

public partial class ModelText
{
    public string Text
    {
        get => Get<string>("Text") ?? string.Empty;
        set
        {
            if (string.IsNullOrEmpty(value)) throw new Autodesk.Revit.Exceptions.ArgumentException("Model text cannot be empty.");
            Set("Text", value);
        }
    }

    public double Depth
    {
        get => Get<double>("Depth");
        set
        {
            if (value <= 0) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("The depth must be positive.");
            Set("Depth", value);
        }
    }

    public HorizontalAlign HorizontalAlignment
    {
        get => Get<HorizontalAlign?>("HorizontalAlign") ?? HorizontalAlign.Left;
        set => Set("HorizontalAlign", value);
    }
}
