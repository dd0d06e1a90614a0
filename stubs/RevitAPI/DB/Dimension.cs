// Stand-in for Revit's API (Autodesk.Revit.DB): a dimension measuring between references in a view.
namespace Autodesk.Revit.DB;

public partial class Dimension : Element
{
    protected Dimension() { }

    internal static Dimension Make(Document document, View view, Line line, ReferenceArray references)
    {
        if (references.Size < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("A dimension needs at least two references.");
        var dimension = document.AddElement(new Dimension(), BuiltInCategory.OST_WeakDims);
        dimension.Data["Category"] = (long)BuiltInCategory.OST_WeakDims;
        dimension.Data["Name"] = "Linear Dimension";
        dimension.Data["OwnerViewId"] = view.Id;
        dimension.Data[LocationCurve.CurveKey] = line;
        dimension.Data["References"] = references.Select(r => r.ConvertToStableRepresentation(document)).ToArray();
        return dimension;
    }

    public ReferenceArray References
    {
        get
        {
            var array = new ReferenceArray();
            foreach (string stable in Get<string[]>("References") ?? Array.Empty<string>())
            {
                // Only the element id part of the stable representation is kept. Each reference
                // therefore points at the whole element rather than at the face or edge that Revit
                // would reference.
                string uniqueId = stable.Split(':')[0];
                if (Document.GetElement(uniqueId) is { } element) array.Append(new Reference(element.Id, element.UniqueId));
            }
            return array;
        }
    }

    public bool AreReferencesAvailable => References.Size == (Get<string[]>("References") ?? Array.Empty<string>()).Length;
    public View? View => Document.GetElement(OwnerViewId) as View;
    public Curve? Curve => Get<Curve>(LocationCurve.CurveKey)?.Clone();
    /// <summary>
    /// This is always Linear here, whereas Revit reports the dimension's actual shape.
    /// </summary>
    public DimensionShape DimensionShape => DimensionShape.Linear;
    public DimensionType? DimensionType => Document.GetElement(GetTypeId()) as DimensionType;
    public int NumberOfSegments => Math.Max(0, References.Size - 1) is var n && n > 1 ? n : 0;
    /// <summary>
    /// This is always empty here, even when NumberOfSegments is above zero; Revit lists one segment
    /// per measured span.
    /// </summary>
    public DimensionSegmentArray Segments => new();
    public bool IsLocked { get => Get<bool>("IsLocked"); set => Set("IsLocked", value); }
    public bool AreSegmentsEqual { get => Get<bool>("Equal"); set => Set("Equal", value); }
    public string Prefix { get => Get<string>("Prefix") ?? string.Empty; set => Set("Prefix", value); }
    public string Suffix { get => Get<string>("Suffix") ?? string.Empty; set => Set("Suffix", value); }
    public string Above { get => Get<string>("Above") ?? string.Empty; set => Set("Above", value); }
    public string Below { get => Get<string>("Below") ?? string.Empty; set => Set("Below", value); }
    public string ValueOverride { get => Get<string>("ValueOverride") ?? string.Empty; set => Set("ValueOverride", value); }
    public bool HasLeader { get => Get<bool>("HasLeader"); set => Set("HasLeader", value); }
    public XYZ TextPosition { get => Get<XYZ>("TextPosition") ?? Curve?.Evaluate(0.5, true) ?? XYZ.Zero; set => Set("TextPosition", value); }
    public XYZ LeaderEndPosition { get => Get<XYZ>("LeaderEnd") ?? TextPosition; set => Set("LeaderEnd", value); }
    public bool IsTextPositionAdjustable() => true;
    /// <summary>
    /// This always reads null and the setter does nothing. In Revit it gets and sets the family
    /// parameter that labels the dimension.
    /// </summary>
    public FamilyParameter? FamilyLabel { get => null; set { } }

    /// <summary>The measured distance: between the references' placements projected on the dimension line.</summary>
    public double? Value
    {
        get
        {
            // This approximates Revit's measured value. The first extent point of the first two
            // referenced elements is projected onto the line, and their distance along the line's
            // direction is returned. For example, points at 2 and 7 along the line give 5.
            if (NumberOfSegments > 0 || Curve is not Line line) return null;
            List<XYZ> points = References.Select(r => Document.GetElement(r.ElementId)?.ExtentPoints().FirstOrDefault()).OfType<XYZ>().ToList();
            if (points.Count < 2) return null;
            double a = (points[0] - line.Origin).DotProduct(line.Direction), b = (points[1] - line.Origin).DotProduct(line.Direction);
            return Math.Abs(b - a);
        }
    }

    internal override bool DependsOn(ElementId id) => id == OwnerViewId;
}

public partial class SpotDimension : Dimension
{
    protected SpotDimension() { }
    public XYZ Origin => Get<XYZ>(LocationPoint.PointKey) ?? XYZ.Zero;
    public bool LeaderHasShoulder => Get<bool>("Shoulder");
    public XYZ LeaderShoulderPosition { get => Get<XYZ>("ShoulderPosition") ?? Origin; set => Set("ShoulderPosition", value); }
}

public partial class DimensionType : ElementType
{
    protected DimensionType() { }
}

public partial class DimensionSegmentArray : IEnumerable<DimensionSegment>
{
    private readonly List<DimensionSegment> _items = new();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public IEnumerator<DimensionSegment> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class DimensionSegment
{
    /// <summary>
    /// This is always null here, whereas Revit gives each segment's measured value.
    /// </summary>
    public double? Value => null;
    public string ValueOverride { get; set; } = string.Empty;
    public string Prefix { get; set; } = string.Empty;
    public string Suffix { get; set; } = string.Empty;
    public string Above { get; set; } = string.Empty;
    public string Below { get; set; } = string.Empty;
    public bool IsLocked { get; set; }
    public XYZ TextPosition { get; set; } = XYZ.Zero;
    public XYZ LeaderEndPosition { get; set; } = XYZ.Zero;
}

public partial class ReferenceArray : IEnumerable<Reference>
{
    private readonly List<Reference> _items = new();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public void Append(Reference reference) => _items.Add(reference);
    public void Clear() => _items.Clear();
    public Reference this[int index] => _items[index];
    public IEnumerator<Reference> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class FamilyParameter
{
}
