// Stand-in for Revit's API (Autodesk.Revit.DB): a duct, pipe, cable tray or conduit run between two end
// connectors, in a system of its system type.
namespace Autodesk.Revit.DB;

public partial class MEPCurve : HostObject
{
    protected MEPCurve() { }

    internal override Type? TypeClass => typeof(MEPCurveType);

    internal static T Make<T>(Document document, BuiltInCategory category, Domain domain, ElementId typeId, ElementId systemTypeId, ElementId levelId, XYZ start, XYZ end)
        where T : MEPCurve
    {
        if (document.GetElement(typeId) is not MEPCurveType type) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a MEP curve type.");
        if (document.GetElement(levelId) is not Level level) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a level.");
        if (start.DistanceTo(end) < Line.ShortCurveTolerance) throw new Autodesk.Revit.Exceptions.ArgumentException("The run is too short.");
        var curve = (T)Activator.CreateInstance(typeof(T), nonPublic: true)!;
        document.AddElement(curve, category);
        curve.Data["TypeId"] = type.Id;
        curve.Data["Name"] = type.Name;
        curve.Data["LevelId"] = levelId;
        curve.Data["Domain"] = domain;
        curve.Data[LocationCurve.CurveKey] = Line.CreateBound(start, end);
        curve.DeclareInstanceBasics();
        curve.DeclareParameter(BuiltInParameter.RBS_START_LEVEL_PARAM, StorageType.ElementId, levelId);
        if (systemTypeId != ElementId.InvalidElementId)
        {
            if (document.GetElement(systemTypeId) is not MEPSystemType systemType) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a system type.");
            curve.Data["SystemId"] = MEPSystem.Make(document, systemType).Id;
        }
        return curve;
    }

    public MEPSystem? MEPSystem => Document.GetElement(Get<ElementId>("SystemId") ?? ElementId.InvalidElementId) as MEPSystem;
    public Level? ReferenceLevel
    {
        get => Document.GetElement(LevelId) as Level;
        set => Set("LevelId", value?.Id ?? ElementId.InvalidElementId);
    }

    public ConnectorManager ConnectorManager => new(this, new[] { (0, ConnectorType.End), (1, ConnectorType.End) });
    public double Diameter => ParameterValue<double?>(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM) ?? 0.0;
    public double Width => ParameterValue<double?>(BuiltInParameter.RBS_CURVE_WIDTH_PARAM) ?? 0.0;
    public double Height => ParameterValue<double?>(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM) ?? 0.0;

    internal Domain Domain => Get<Domain?>("Domain") ?? Domain.DomainUndefined;

    internal override IEnumerable<XYZ> ExtentPoints()
    {
        Curve curve = Get<Curve>(LocationCurve.CurveKey)!;
        double r = Math.Max(Math.Max(Diameter, Width), Height) / 2;
        foreach (XYZ p in curve.Tessellate())
        {
            yield return p + new XYZ(r, r, r);
            yield return p - new XYZ(r, r, r);
        }
    }

    internal override IEnumerable<ElementId> GetDependentIds()
        => Get<ElementId>("SystemId") is { } system && !Document.AllElements.OfType<MEPCurve>().Any(c => !ReferenceEquals(c, this) && c.Get<ElementId>("SystemId") == system)
            ? new[] { system }
            : Array.Empty<ElementId>();
}

public partial class MEPCurveType : ElementType
{
    protected MEPCurveType() { }
    public RoutingPreferenceManager RoutingPreferenceManager => new(this);
}

public partial class RoutingPreferenceManager
{
    private readonly MEPCurveType _type;
    internal RoutingPreferenceManager(MEPCurveType type) => _type = type;

    /// <summary>The fitting rules of a group (fitting families to use); a new document has none loaded.</summary>
    public int GetNumberOfRules(RoutingPreferenceRuleGroupType groupType) => (_type.Get<ElementId[]>("Rules:" + groupType) ?? Array.Empty<ElementId>()).Length;
}

public partial class MEPSystem : Element
{
    protected MEPSystem() { }

    internal override Type? TypeClass => typeof(MEPSystemType);

    internal static MEPSystem Make(Document document, MEPSystemType systemType)
    {
        MEPSystem system = systemType.SystemClassification is MEPSystemClassification.SupplyAir or MEPSystemClassification.ReturnAir or MEPSystemClassification.ExhaustAir
            ? new Autodesk.Revit.DB.Mechanical.MechanicalSystem()
            : new Autodesk.Revit.DB.Plumbing.PipingSystem();
        document.AddElement(system, system is Autodesk.Revit.DB.Plumbing.PipingSystem ? BuiltInCategory.OST_PipingSystem : BuiltInCategory.OST_DuctSystem);
        int number = document.AllElements.OfType<MEPSystem>().Count(s => s.GetTypeId() == systemType.Id) + 1;
        system.Data["TypeId"] = systemType.Id;
        system.Data["Name"] = $"{systemType.Name} {number}";
        return system;
    }

    public ElementSet Elements
    {
        get
        {
            var set = new ElementSet();
            foreach (Element e in Document.AllElements.Where(e => e.Get<ElementId>("SystemId") == Id)) set.Insert(e);
            return set;
        }
    }
}

public partial class MEPSystemType : ElementType
{
    protected MEPSystemType() { }
    public MEPSystemClassification SystemClassification => Get<MEPSystemClassification?>("Classification") ?? MEPSystemClassification.UndefinedSystemClassification;
}

public partial class Connector
{
    internal Connector(Element owner, int index, ConnectorType type)
    {
        Owner = owner;
        Id = index;
        ConnectorType = type;
    }

    public Element Owner { get; }
    public int Id { get; }
    public ConnectorType ConnectorType { get; }
    public Domain Domain => (Owner as MEPCurve)?.Domain ?? Domain.DomainUndefined;
    public ConnectorProfileType Shape => Owner is MEPCurve { Diameter: > 0 } || Owner is Autodesk.Revit.DB.Plumbing.Pipe ? ConnectorProfileType.Round : ConnectorProfileType.Rectangular;
    public double Radius => (Owner as MEPCurve)?.Diameter / 2 ?? 0.0;
    public double Width => (Owner as MEPCurve)?.Width ?? 0.0;
    public double Height => (Owner as MEPCurve)?.Height ?? 0.0;
    public MEPSystem? MEPSystem => (Owner as MEPCurve)?.MEPSystem;

    public XYZ Origin
        => Owner.Get<Curve>(LocationCurve.CurveKey) is { } curve ? curve.GetEndPoint(Id) : Owner.Get<XYZ>(LocationPoint.PointKey) ?? XYZ.Zero;

    public Transform CoordinateSystem
    {
        get
        {
            var t = Transform.Identity;
            t.Origin = Origin;
            // Only a straight location curve gives a connector its own axes here. An arc or other
            // curve, or an owner located at a point, keeps the identity axes, so Direction comes
            // out as the Z axis. Revit instead turns each connector's Z axis to point out of its
            // element.
            if (Owner.Get<Curve>(LocationCurve.CurveKey) is Line line)
            {
                XYZ outward = Id == 0 ? -line.Direction : line.Direction;
                t.BasisZ = outward;
                t.BasisX = Math.Abs(outward.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(outward).Normalize() : XYZ.BasisX;
                t.BasisY = t.BasisZ.CrossProduct(t.BasisX);
            }
            return t;
        }
    }

    public XYZ Direction => CoordinateSystem.BasisZ;

    private (long Element, int Connector)[] Links => (Owner.Get<string[]>("Links:" + Id) ?? Array.Empty<string>())
        .Select(s => s.Split(':')).Select(p => (long.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture), int.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture))).ToArray();

    public bool IsConnected => Links.Any(l => Owner.Document.GetElement(new ElementId(l.Element)) is not null);
    public bool IsConnectedTo(Connector other) => Links.Contains((other.Owner.Id.Value, other.Id));

    /// <summary>
    /// Each stored link comes back as a new End connector built on the linked element, whatever
    /// type that connector really has. Revit's AllRefs returns the linked connectors themselves,
    /// each with its own type.
    /// </summary>
    public ConnectorSet AllRefs
    {
        get
        {
            var set = new ConnectorSet();
            foreach (var (element, connector) in Links)
                if (Owner.Document.GetElement(new ElementId(element)) is { } e) set.Insert(new Connector(e, connector, ConnectorType.End));
            return set;
        }
    }

    public void ConnectTo(Connector other)
    {
        if (IsConnectedTo(other)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connectors are already connected.");
        if (!Origin.IsAlmostEqualTo(other.Origin, 1e-6)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connectors are not at the same point.");
        Link(this, other);
        Link(other, this);
    }

    public void DisconnectFrom(Connector other)
    {
        Unlink(this, other);
        Unlink(other, this);
    }

    private static void Link(Connector a, Connector b)
        => a.Owner.Set("Links:" + a.Id, (a.Owner.Get<string[]>("Links:" + a.Id) ?? Array.Empty<string>()).Append($"{b.Owner.Id.Value}:{b.Id}").ToArray());

    private static void Unlink(Connector a, Connector b)
        => a.Owner.Set("Links:" + a.Id, (a.Owner.Get<string[]>("Links:" + a.Id) ?? Array.Empty<string>()).Where(s => s != $"{b.Owner.Id.Value}:{b.Id}").ToArray());
}

public partial class ConnectorManager
{
    private readonly Element _owner;
    private readonly (int Index, ConnectorType Type)[] _connectors;

    internal ConnectorManager(Element owner, (int, ConnectorType)[] connectors)
    {
        _owner = owner;
        _connectors = connectors;
    }

    public Element Owner => _owner;

    public ConnectorSet Connectors
    {
        get
        {
            var set = new ConnectorSet();
            foreach (var (index, type) in _connectors) set.Insert(new Connector(_owner, index, type));
            return set;
        }
    }

    public ConnectorSet UnusedConnectors
    {
        get
        {
            var set = new ConnectorSet();
            foreach (Connector c in Connectors) if (!c.IsConnected) set.Insert(c);
            return set;
        }
    }

    public Connector Lookup(int index) => Connectors.First(c => c.Id == index);
}

public partial class ConnectorSet : IEnumerable<Connector>
{
    private readonly List<Connector> _items = new();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    /// <summary>
    /// This stub always appends and returns true, so inserting the same connector twice keeps both
    /// entries. Revit's set Insert reports whether the item was actually inserted.
    /// </summary>
    public bool Insert(Connector connector)
    {
        _items.Add(connector);
        return true;
    }
    public IEnumerator<Connector> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
