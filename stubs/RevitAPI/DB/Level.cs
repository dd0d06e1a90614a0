// Stand-in for Revit's API (Autodesk.Revit.DB): a level, a named horizontal datum at an elevation.
namespace Autodesk.Revit.DB;

public partial class Level : DatumPlane
{
    protected Level() { }

    public static Level Create(Document document, double elevation)
    {
        var level = document.AddElement(new Level(), BuiltInCategory.OST_Levels);
        int number = document.AllElements.OfType<Level>().Count();
        string name = $"Level {number}";
        while (document.AllElements.OfType<Level>().Any(l => !ReferenceEquals(l, level) && l.Name == name)) name = $"Level {++number}";
        level.DeclareParameter(BuiltInParameter.DATUM_TEXT, StorageType.String, name);
        level.DeclareParameter(BuiltInParameter.LEVEL_ELEV, StorageType.Double, elevation);
        level.DeclareParameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY, StorageType.Integer, 1);
        return level;
    }

    public override string Name
    {
        get => ParameterValue<string>(BuiltInParameter.DATUM_TEXT) ?? string.Empty;
        set
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A level name cannot be empty.");
            if (Document.AllElements.OfType<Level>().Any(l => !ReferenceEquals(l, this) && l.Name == value))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The name '{value}' is already in use.");
            SetParameterValue(BuiltInParameter.DATUM_TEXT, StorageType.String, value);
        }
    }

    public double Elevation
    {
        get => ParameterValue<double>(BuiltInParameter.LEVEL_ELEV);
        set => SetParameterValue(BuiltInParameter.LEVEL_ELEV, StorageType.Double, value);
    }

    /// <summary>The elevation above the project base point (at the origin in this stand-in).</summary>
    public double ProjectElevation => Elevation;

    internal override bool DependsOn(ElementId id) => false;
}

public partial class Level
{
    public Reference GetPlaneReference() => new(Id, UniqueId, ElementReferenceType.REFERENCE_TYPE_SURFACE);

    internal override Curve? ModelCurveOf(View view)
    {
        XYZ right = view.RightDirection;
        XYZ origin = new(view.Origin.X, view.Origin.Y, Elevation);
        return Line.CreateBound(origin - right * 50, origin + right * 50);
    }
}
