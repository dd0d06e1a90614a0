// Stand-in for Revit's API (Autodesk.Revit.DB): a wall along a location curve, between a base level
// (plus offset) and a top level (plus offset) or an unconnected height.
namespace Autodesk.Revit.DB;

public partial class Wall : HostObject
{
    protected Wall() { }

    internal override Type? TypeClass => typeof(WallType);

    public static Wall Create(Document document, Curve curve, ElementId levelId, bool structural)
    {
        ElementId typeId = document.GetDefaultElementTypeId(ElementTypeGroup.WallType);
        return Create(document, curve, typeId, levelId, 10.0, 0.0, false, structural);
    }

    public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
    {
        if (!curve.IsBound) throw new Autodesk.Revit.Exceptions.ArgumentException("A wall needs a bound curve.");
        if (document.GetElement(wallTypeId) is not WallType type) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a wall type.");
        if (document.GetElement(levelId) is not Level) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a level.");
        if (height <= 0) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(height), "The height must be positive.");
        if (curve is Line && Math.Abs(curve.GetEndPoint(0).Z - curve.GetEndPoint(1).Z) > 1e-6)
            throw new Autodesk.Revit.Exceptions.ArgumentException("A wall's curve must be horizontal.");
        var wall = document.AddElement(new Wall(), BuiltInCategory.OST_Walls);
        wall.Data["TypeId"] = type.Id;
        wall.Data["Name"] = type.Name;
        wall.Data["LevelId"] = levelId;
        wall.Data["Flipped"] = flip;
        wall.DeclareInstanceBasics();
        wall.DeclareParameter(BuiltInParameter.WALL_BASE_CONSTRAINT, StorageType.ElementId, levelId);
        wall.DeclareParameter(BuiltInParameter.WALL_BASE_OFFSET, StorageType.Double, offset);
        wall.DeclareParameter(BuiltInParameter.WALL_HEIGHT_TYPE, StorageType.ElementId, ElementId.InvalidElementId);
        wall.DeclareParameter(BuiltInParameter.WALL_TOP_OFFSET, StorageType.Double, 0.0);
        wall.DeclareParameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM, StorageType.Double, height);
        wall.DeclareParameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT, StorageType.Integer, structural ? 1 : 0);
        wall.DeclareParameter(BuiltInParameter.WALL_KEY_REF_PARAM, StorageType.Integer, 0);
        wall.DeclareParameter(BuiltInParameter.WALL_BASE_IS_ATTACHED, StorageType.Integer, 0, readOnly: true);
        wall.DeclareParameter(BuiltInParameter.WALL_TOP_IS_ATTACHED, StorageType.Integer, 0, readOnly: true);
        wall.DeclareParameter(BuiltInParameter.WALL_CROSS_SECTION, StorageType.Integer, 1);
        wall.DeclareParameter(BuiltInParameter.WALL_BOTTOM_IS_ATTACHED, StorageType.Integer, 0, readOnly: true);
        if (type.Kind == WallKind.Curtain) CurtainGrid.DeclareWallParameters(wall);
        wall.SetLocationCurve(MoveToBase(document, curve, levelId, offset));
        return wall;
    }

    /// <summary>A wall from a vertical profile: its base line is the profile's lowest edge, its height the profile's span.</summary>
    public static Wall Create(Document document, IList<Curve> profile, ElementId wallTypeId, ElementId levelId, bool structural)
        => CreateFromProfile(document, profile, wallTypeId, levelId, structural, null);

    public static Wall Create(Document document, IList<Curve> profile, ElementId wallTypeId, ElementId levelId, bool structural, XYZ normal)
        => CreateFromProfile(document, profile, wallTypeId, levelId, structural, normal);

    public static Wall Create(Document document, IList<Curve> profile, bool structural)
    {
        Level level = document.AllElements.OfType<Level>().OrderBy(l => l.Elevation).First();
        return CreateFromProfile(document, profile, document.GetDefaultElementTypeId(ElementTypeGroup.WallType), level.Id, structural, null);
    }

    private static Wall CreateFromProfile(Document document, IList<Curve> profile, ElementId wallTypeId, ElementId levelId, bool structural, XYZ? normal)
    {
        if (profile.Count < 3) throw new Autodesk.Revit.Exceptions.ArgumentException("A wall profile needs a closed loop.");
        CurveLoop loop = CurveLoop.Create(profile);
        if (loop.IsOpen()) throw new Autodesk.Revit.Exceptions.ArgumentException("A wall profile must be closed.");
        List<XYZ> points = loop.SamplePoints();
        double bottom = points.Min(p => p.Z), top = points.Max(p => p.Z);
        Curve baseCurve = profile.Where(c => Math.Abs(c.GetEndPoint(0).Z - bottom) < 1e-6 && Math.Abs(c.GetEndPoint(1).Z - bottom) < 1e-6)
            .OrderByDescending(c => c.Length).FirstOrDefault()
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The profile has no horizontal bottom edge.");
        double levelElevation = ((Level)document.GetElement(levelId)!).Elevation;
        Wall wall = Create(document, baseCurve, wallTypeId, levelId, top - bottom, bottom - levelElevation, false, structural);
        wall.Set("Profile", new LoopValue(profile.Select(c => c.Clone()).ToArray()));
        if (normal is not null && wall.Orientation.DotProduct(normal) < 0) wall.Set("Flipped", true);
        return wall;
    }

    private static Curve MoveToBase(Document document, Curve curve, ElementId levelId, double offset)
    {
        double z = ((Level)document.GetElement(levelId)!).Elevation + offset;
        return curve.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, z - curve.GetEndPoint(0).Z)));
    }

    public WallType WallType
    {
        get => (WallType)Document.GetElement(GetTypeId())!;
        set => ChangeTypeId(value.Id);
    }

    public WallKind Kind => WallType.Kind;
    public double Width => WallType.Width;
    public bool Flipped => Get<bool>("Flipped");

    public void Flip() => Set("Flipped", !Flipped);

    /// <summary>The exterior side: left of the wall's direction in plan, reversed when flipped.</summary>
    public XYZ Orientation
    {
        get
        {
            Curve curve = Get<Curve>(LocationCurve.CurveKey)!;
            XYZ tangent = curve.ComputeDerivatives(0.5, true).BasisX.Normalize();
            XYZ outward = XYZ.BasisZ.CrossProduct(tangent).Normalize();
            return Flipped ? outward.Negate() : outward;
        }
    }

    public override ElementId LevelId => ParameterValue<ElementId>(BuiltInParameter.WALL_BASE_CONSTRAINT) ?? ElementId.InvalidElementId;

    public CurtainGrid? CurtainGrid => Kind == WallKind.Curtain ? new CurtainGrid(this) : null;
    public bool IsStackedWall => Kind == WallKind.Stacked;
    public bool IsStackedWallMember => Get<ElementId>("StackedWallOwnerId") is { } owner && owner != ElementId.InvalidElementId;
    public ElementId StackedWallOwnerId => Get<ElementId>("StackedWallOwnerId") ?? ElementId.InvalidElementId;

    public WallCrossSection CrossSection
    {
        get => (WallCrossSection)(ParameterValue<int?>(BuiltInParameter.WALL_CROSS_SECTION) ?? 1);
        set => SetParameterValue(BuiltInParameter.WALL_CROSS_SECTION, StorageType.Integer, (int)value);
    }

    public ElementId SketchId => SketchIdOf;
    public bool CanHaveProfileSketch() => SketchIdOf == ElementId.InvalidElementId && Kind != WallKind.Stacked;

    public Sketch CreateProfileSketch()
    {
        if (!CanHaveProfileSketch()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The wall cannot have a profile sketch.");
        Curve curve = Get<Curve>(LocationCurve.CurveKey)!;
        double h = Height;
        XYZ a = curve.GetEndPoint(0), b = curve.GetEndPoint(1), up = XYZ.BasisZ * h;
        CurveLoop loop = CurveLoop.Create(new List<Curve> { Line.CreateBound(a, b), Line.CreateBound(b, b + up), Line.CreateBound(b + up, a + up), Line.CreateBound(a + up, a) });
        return Sketch.Make(Document, this, new[] { loop }, Orientation, 0);
    }

    /// <summary>
    /// This stub always returns an empty list, while Revit returns the elements attached at that
    /// location.
    /// </summary>
    public ICollection<ElementId> GetAttachmentIds(AttachmentLocation location) => new List<ElementId>();

    /// <summary>The wall's height from its constraints.</summary>
    internal double Height
    {
        get
        {
            ElementId top = ParameterValue<ElementId>(BuiltInParameter.WALL_HEIGHT_TYPE) ?? ElementId.InvalidElementId;
            if (top != ElementId.InvalidElementId && Document.GetElement(top) is Level topLevel && Document.GetElement(LevelId) is Level baseLevel)
                return topLevel.Elevation + ParameterValue<double>(BuiltInParameter.WALL_TOP_OFFSET)
                       - baseLevel.Elevation - ParameterValue<double>(BuiltInParameter.WALL_BASE_OFFSET);
            return ParameterValue<double>(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
        }
    }

    internal override IEnumerable<XYZ> ExtentPoints()
    {
        Curve curve = Get<Curve>(LocationCurve.CurveKey)!;
        double half = Width / 2, height = Height;
        foreach (XYZ p in curve.Tessellate())
        {
            XYZ side = XYZ.BasisZ.CrossProduct(curve.Project(p).XYZPoint == p ? curve.ComputeDerivatives(curve.Project(p).Parameter, false).BasisX.Normalize() : XYZ.BasisX).Normalize() * half;
            yield return p + side;
            yield return p - side;
            yield return p + side + XYZ.BasisZ * height;
            yield return p - side + XYZ.BasisZ * height;
        }
    }

    internal override IEnumerable<GeometryObject> BuildGeometry(Options options)
    {
        Curve curve = Get<Curve>(LocationCurve.CurveKey)!;
        double half = Width / 2, height = Height;
        if (height <= 0) yield break;
        if (half <= 0) half = 0.01;
        List<XYZ> points = curve.Tessellate().ToList();
        var left = new List<XYZ>();
        var right = new List<XYZ>();
        for (int i = 0; i < points.Count; i++)
        {
            XYZ tangent = (points[Math.Min(i + 1, points.Count - 1)] - points[Math.Max(i - 1, 0)]).Normalize();
            XYZ side = XYZ.BasisZ.CrossProduct(tangent).Normalize() * half;
            left.Add(points[i] + side);
            right.Add(points[i] - side);
        }
        right.Reverse();
        yield return Solid.Extrusion(left.Concat(right).ToList(), XYZ.BasisZ * height);
    }

    internal override void OnTypeChanged() => Set("Name", WallType.Name);
}
