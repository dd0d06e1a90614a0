// Stand-in for Revit's API (Autodesk.Revit.DB): Document.Export to IFC. Revit's own exporter is far
// richer; this one writes the plainest IFC the model gives: project, site, building, a storey per
// level, each model element as its IFC class placed at its location with a box body (its extent),
// openings voiding hosts and filled by doors and windows, GlobalIds kept in IfcGUID, and the user-defined
// property sets of the file the options name, filled from the elements' (or their types') parameters.
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB.IFC;

namespace Autodesk.Revit.DB;

public partial class Document
{
    public bool Export(string folder, string name, IFCExportOptions options)
    {
        Directory.CreateDirectory(folder);
        string schema = options.FileVersion == IFCVersion.IFC4x3 ? "IFC4X3_ADD2" : options.FileVersion is IFCVersion.IFC2x3 or IFCVersion.IFC2x3CV2 ? "IFC2X3" : "IFC4";
        var exporter = new IfcExporter(this, schema, options);
        IFCFile file = exporter.Build();
        string path = Path.Combine(folder, name.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase) ? name : name + ".ifc");
        file.Write(new IFCFileWriteOptions { FileName = path });
        if (string.Equals(options.Option("StoreIFCGUID"), "true", StringComparison.OrdinalIgnoreCase)) exporter.StoreGuids();
        return true;
    }
}

internal sealed class IfcExporter
{
    private const double MmPerFoot = 304.8;
    private readonly Document _document;
    private readonly IFCFile _file;
    private readonly IFCExportOptions _options;
    private readonly Dictionary<ElementId, string> _guids = new();
    private IFCAnyHandle _context = null!;
    private IFCAnyHandle _buildingPlacement = null!;

    private readonly List<(string Name, bool TypeScope, string[] Entities, List<(string IfcName, string DataType, string Parameter)> Properties)> _userPsets = new();

    internal IfcExporter(Document document, string schema, IFCExportOptions options)
    {
        _document = document;
        _options = options;
        _file = IFCFile.Create(new IFCFileModelOptions { SchemaName = schema });
        if (string.Equals(options.Option("ExportUserDefinedPsets"), "true", StringComparison.OrdinalIgnoreCase)
            && options.Option("ExportUserDefinedPsetsFileName") is { } psetFile && File.Exists(psetFile))
            ReadUserDefinedPsets(psetFile);
    }

    /// <summary>
    /// Revit's user-defined property set file: "PropertySet:" name, I (instance) or T (type) and the IFC
    /// entities, then one tab-indented line per property (IFC name, data type, Revit parameter name); # comments.
    /// </summary>
    private void ReadUserDefinedPsets(string path)
    {
        foreach (string line in File.ReadLines(path))
        {
            if (line.Length == 0 || line.StartsWith('#')) continue;
            string[] fields = line.Split('\t', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (fields.Length == 4 && fields[0] == "PropertySet:")
                _userPsets.Add((fields[1], fields[2] == "T", fields[3].Split(',', StringSplitOptions.TrimEntries), new()));
            else if (fields.Length >= 2 && _userPsets.Count > 0 && char.IsWhiteSpace(line[0]))
                _userPsets[^1].Properties.Add((fields[0], fields[1], fields.Length > 2 ? fields[2] : fields[0]));
        }
    }

    /// <summary>Each user-defined set for the product's entity, with the properties whose parameter holds a value; an empty set is not written.</summary>
    private void UserDefinedPsets(Element element, string exportAs, IFCAnyHandle product)
    {
        foreach (var (name, typeScope, entities, properties) in _userPsets)
        {
            if (!entities.Any(entity => IfcSchema.IsSubTypeOf(exportAs, entity))) continue;
            Element? source = typeScope ? element.Document.GetElement(element.GetTypeId()) : element;
            var values = new HashSet<IFCAnyHandle>();
            foreach (var (ifcName, dataType, parameterName) in properties)
            {
                if (source?.LookupParameter(parameterName) is not { HasValue: true } parameter || PropertyValue(parameter, dataType) is not { } value) continue;
                values.Add(SingleValue(ifcName, value));
            }
            if (values.Count > 0) PropertySet(product, name, values);
        }
    }

    private IFCAnyHandle SingleValue(string name, IFCData value)
    {
        IFCAnyHandle property = _file.CreateInstance("IfcPropertySingleValue");
        property.SetAttribute("Name", name);
        property.SetAttribute("NominalValue", value);
        return property;
    }

    /// <summary>A property set of these properties, related to the product.</summary>
    private void PropertySet(IFCAnyHandle product, string name, HashSet<IFCAnyHandle> properties)
    {
        IFCAnyHandle pset = Root("IfcPropertySet", Fresh());
        pset.SetAttribute("Name", name);
        pset.SetAttribute("HasProperties", properties);
        IFCAnyHandle relation = Root("IfcRelDefinesByProperties", Fresh());
        relation.SetAttribute("RelatedObjects", new HashSet<IFCAnyHandle> { product });
        relation.SetAttribute("RelatingPropertyDefinition", pset);
    }

    /// <summary>The parameter's value as the data type names it; lengths in millimetres, as the file's length unit.</summary>
    private static IFCData? PropertyValue(Parameter parameter, string dataType) => (dataType, parameter.StorageType) switch
    {
        ("Boolean", StorageType.Integer) => IFCData.CreateBooleanOfType(parameter.AsInteger() != 0, "IfcBoolean"),
        ("Integer", StorageType.Integer) => IFCData.CreateIntegerOfType(parameter.AsInteger(), "IfcInteger"),
        ("Length", StorageType.Double) => IFCData.CreateDoubleOfType(parameter.AsDouble() * MmPerFoot, "IfcLengthMeasure"),
        ("Real", StorageType.Double) => IFCData.CreateDoubleOfType(parameter.AsDouble(), "IfcReal"),
        ("Real", StorageType.Integer) => IFCData.CreateDoubleOfType(parameter.AsInteger(), "IfcReal"),
        ("Label" or "Text", StorageType.String) when parameter.AsString() is { } text => IFCData.CreateStringOfType(text, dataType == "Label" ? "IfcLabel" : "IfcText"),
        _ => null,
    };

    internal IFCFile Build()
    {
        IFCAnyHandle project = Root("IfcProject", GlobalIdFor(_document.ProjectInformation));
        project.SetAttribute("Name", _document.ProjectInformation.Name);
        IFCAnyHandle origin = Placement3D(XYZ.Zero, null);
        _context = _file.CreateInstance("IfcGeometricRepresentationContext");
        _context.SetAttribute("ContextType", "Model");
        _context.SetAttribute("CoordinateSpaceDimension", 3);
        _context.SetAttribute("Precision", 0.01);
        _context.SetAttribute("WorldCoordinateSystem", origin);
        project.SetAttribute("RepresentationContexts", new HashSet<IFCAnyHandle> { _context });
        project.SetAttribute("UnitsInContext", Units());

        IFCAnyHandle site = Spatial("IfcSite", "Default", null, out IFCAnyHandle sitePlacement);
        IFCAnyHandle building = Spatial("IfcBuilding", _document.ProjectInformation.BuildingName is { Length: > 0 } b ? b : "Building", sitePlacement, out _buildingPlacement);
        Aggregate(project, site);
        Aggregate(site, building);

        var storeys = new Dictionary<ElementId, (IFCAnyHandle Storey, IFCAnyHandle Placement, double Elevation)>();
        foreach (Level level in _document.AllElements.OfType<Level>().OrderBy(l => l.Elevation))
        {
            IFCAnyHandle placement = LocalPlacement(_buildingPlacement, new XYZ(0, 0, level.Elevation), null);
            IFCAnyHandle storey = Root("IfcBuildingStorey", GlobalIdFor(level));
            storey.SetAttribute("Name", level.Name);
            storey.SetAttribute("ObjectPlacement", placement);
            storey.SetAttribute("CompositionType", IFCData.CreateEnumeration("ELEMENT"));
            storey.SetAttribute("Elevation", level.Elevation * MmPerFoot);
            storeys[level.Id] = (storey, placement, level.Elevation);
        }
        if (storeys.Count > 0) AggregateMany(building, storeys.Values.Select(s => s.Storey).ToList());

        var contained = new Dictionary<ElementId, List<IFCAnyHandle>>();
        var products = new Dictionary<ElementId, IFCAnyHandle>();
        // Every element of the document is a candidate here, and the options' FilterViewId is not
        // consulted, unlike Revit, which limits the export to the elements visible in that view
        // when one is given.
        foreach (Element element in _document.AllElements.OrderBy(e => e.Id.Value))
        {
            if (ClassOf(element) is not { } ifcClass) continue;
            if (element.GetPhaseStatus(ActivePhase()) is ElementOnPhaseStatus.Future or ElementOnPhaseStatus.Past) continue;
            ElementId levelId = storeys.ContainsKey(element.LevelId) ? element.LevelId : storeys.Keys.FirstOrDefault() ?? ElementId.InvalidElementId;
            (IFCAnyHandle Storey, IFCAnyHandle Placement, double Elevation) storey = storeys.TryGetValue(levelId, out var found) ? found : default;
            IFCAnyHandle product = Product(element, ifcClass, storey.Placement, storey.Elevation);
            products[element.Id] = product;
            if (storey.Storey is not null) (contained.TryGetValue(levelId, out var list) ? list : contained[levelId] = new List<IFCAnyHandle>()).Add(product);
        }
        foreach (var (levelId, elements) in contained)
        {
            IFCAnyHandle relation = Root("IfcRelContainedInSpatialStructure", Fresh());
            relation.SetAttribute("RelatedElements", new HashSet<IFCAnyHandle>(elements));
            relation.SetAttribute("RelatingStructure", storeys[levelId].Storey);
        }
        Openings(products, storeys);
        return _file;
    }

    private ElementId ActivePhase()
        => _options.Option("ActivePhaseId") is { } id && long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value)
            ? new ElementId(value)
            : _document.Phases.Cast<Phase>().LastOrDefault()?.Id ?? ElementId.InvalidElementId;

    private static string? ClassOf(Element element) => element switch
    {
        Wall => "IfcWall",
        Floor => "IfcSlab",
        RoofBase => "IfcRoof",
        Ceiling => "IfcCovering",
        Toposolid => "IfcSlab",
        Autodesk.Revit.DB.Architecture.Stairs => "IfcStair",
        Autodesk.Revit.DB.Architecture.Railing => "IfcRailing",
        Autodesk.Revit.DB.Architecture.Room => "IfcSpace",
        MEPCurve curve => curve is Autodesk.Revit.DB.Plumbing.Pipe ? "IfcPipeSegment" : curve is Autodesk.Revit.DB.Mechanical.Duct ? "IfcDuctSegment" : "IfcCableCarrierSegment",
        WallFoundation => "IfcFooting",
        DirectShape => "IfcBuildingElementProxy",
        FamilyInstance instance => instance.Category?.BuiltInCategory switch
        {
            BuiltInCategory.OST_Doors => "IfcDoor",
            BuiltInCategory.OST_Windows => "IfcWindow",
            BuiltInCategory.OST_Columns or BuiltInCategory.OST_StructuralColumns => "IfcColumn",
            BuiltInCategory.OST_StructuralFraming => "IfcBeam",
            BuiltInCategory.OST_StructuralFoundation => "IfcFooting",
            BuiltInCategory.OST_Furniture => "IfcFurniture",
            BuiltInCategory.OST_TitleBlocks => null,
            _ => "IfcBuildingElementProxy",
        },
        _ => null,
    };

    private IFCAnyHandle Product(Element element, string ifcClass, IFCAnyHandle? storeyPlacement, double storeyElevation)
    {
        string exportAs = element.get_Parameter(BuiltInParameter.IFC_EXPORT_ELEMENT_AS)?.AsString() is { Length: > 0 } custom
                          && IfcSchema.Find(custom) is { Abstract: false } ? custom : ifcClass;
        IFCAnyHandle product = Root(exportAs, GlobalIdFor(element));
        product.SetAttribute("Name", element.Name);
        if (element.Document.GetElement(element.GetTypeId()) is ElementType type) product.SetAttribute("ObjectType", $"{type.FamilyName}:{type.Name}");
        if (IfcSchema.Attributes(exportAs).Contains("Tag")) product.SetAttribute("Tag", element.Id.ToString());
        if (element.get_Parameter(BuiltInParameter.IFC_EXPORT_PREDEFINEDTYPE)?.AsString() is { Length: > 0 } predefined
            && IfcSchema.Attributes(exportAs).Contains("PredefinedType"))
            product.SetAttribute("PredefinedType", IFCData.CreateEnumeration(predefined.ToUpperInvariant()));
        if (exportAs == "IfcSpace") product.SetAttribute("CompositionType", IFCData.CreateEnumeration("ELEMENT"));

        List<XYZ> points = element.ExtentPoints().ToList();
        XYZ at = element.Get<XYZ>(LocationPoint.PointKey) ?? element.Get<Curve>(LocationCurve.CurveKey)?.GetEndPoint(0)
                 ?? (points.Count > 0 ? new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)) : XYZ.Zero);
        XYZ local = new(at.X, at.Y, at.Z - storeyElevation);
        product.SetAttribute("ObjectPlacement", LocalPlacement(storeyPlacement ?? _buildingPlacement, local, null));
        if (points.Count > 0)
        {
            XYZ min = new(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z));
            XYZ max = new(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z));
            if (max.X - min.X > 1e-9 && max.Y - min.Y > 1e-9 && max.Z - min.Z > 1e-9) product.SetAttribute("Representation", BoxBody(min - at, max - at));
        }
        if (element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() is { Length: > 0 } mark)
            PropertySet(product, "Identity Data", [SingleValue("Mark", IFCData.CreateStringOfType(mark, "IfcIdentifier"))]);
        UserDefinedPsets(element, exportAs, product);
        return product;
    }

    /// <summary>Doors and windows in walls get an opening voiding the wall and filled by them; openings cut their hosts.</summary>
    private void Openings(Dictionary<ElementId, IFCAnyHandle> products, Dictionary<ElementId, (IFCAnyHandle Storey, IFCAnyHandle Placement, double Elevation)> storeys)
    {
        foreach (Element element in _document.AllElements.Where(e => e is FamilyInstance or Opening).ToList())
        {
            if (element.Get<ElementId>("HostId") is not { } hostId || !products.TryGetValue(hostId, out IFCAnyHandle? host)) continue;
            List<XYZ> points = element.ExtentPoints().ToList();
            if (points.Count == 0) continue;
            XYZ min = new(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z));
            XYZ max = new(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z));
            IFCAnyHandle opening = Root("IfcOpeningElement", element is Opening ? GlobalIdFor(element) : Fresh());
            opening.SetAttribute("Name", element.Name);
            opening.SetAttribute("ObjectPlacement", LocalPlacement(_buildingPlacement, min, null));
            opening.SetAttribute("PredefinedType", IFCData.CreateEnumeration("OPENING"));
            XYZ size = max - min;
            if (size.X > 1e-9 && size.Y > 1e-9 && size.Z > 1e-9) opening.SetAttribute("Representation", BoxBody(XYZ.Zero, size));
            IFCAnyHandle voids = Root("IfcRelVoidsElement", Fresh());
            voids.SetAttribute("RelatingBuildingElement", host);
            voids.SetAttribute("RelatedOpeningElement", opening);
            if (element is FamilyInstance && products.TryGetValue(element.Id, out IFCAnyHandle? filler))
            {
                IFCAnyHandle fills = Root("IfcRelFillsElement", Fresh());
                fills.SetAttribute("RelatingOpeningElement", opening);
                fills.SetAttribute("RelatedBuildingElement", filler);
            }
        }
    }

    /// <summary>Writes the GlobalIds into IfcGUID: inside the caller's open transaction, or in one of its own.</summary>
    internal void StoreGuids()
    {
        Transaction? own = _document.IsModifiable ? null : new Transaction(_document, "Store IFC GUIDs");
        own?.Start();
        foreach (var (id, guid) in _guids)
            if (_document.GetElement(id)?.get_Parameter(BuiltInParameter.IFC_GUID) is { IsReadOnly: false } parameter && parameter.AsString() != guid)
                parameter.Set(guid);
        own?.Commit();
        own?.Dispose();
    }

    // ---- building blocks ----
    private IFCAnyHandle Root(string type, string globalId)
    {
        IFCAnyHandle handle = _file.CreateInstance(type);
        handle.SetAttribute("GlobalId", globalId);
        return handle;
    }

    private string GlobalIdFor(Element element)
    {
        string guid = element.get_Parameter(BuiltInParameter.IFC_GUID)?.AsString() is { Length: 22 } stored ? stored : Encode(GuidOf(element.UniqueId));
        _guids[element.Id] = guid;
        return guid;
    }

    private static Guid GuidOf(string uniqueId) => new(MD5.HashData(Encoding.UTF8.GetBytes(uniqueId)));
    private static string Fresh() => Encode(Guid.NewGuid());

    /// <summary>IFC's 22-character base-64 form of a GUID.</summary>
    private static string Encode(Guid guid)
    {
        const string chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";
        byte[] b = guid.ToByteArray();
        uint[] n =
        {
            b[3], (uint)(b[2] << 16 | b[1] << 8 | b[0]), (uint)(b[5] << 16 | b[4] << 8 | b[7]),
            (uint)(b[6] << 16 | b[8] << 8 | b[9]), (uint)(b[10] << 16 | b[11] << 8 | b[12]), (uint)(b[13] << 16 | b[14] << 8 | b[15]),
        };
        var text = new StringBuilder();
        for (int i = 0; i < n.Length; i++)
        {
            int digits = i == 0 ? 2 : 4;
            var block = new char[digits];
            uint v = n[i];
            for (int d = digits - 1; d >= 0; d--) { block[d] = chars[(int)(v % 64)]; v /= 64; }
            text.Append(block);
        }
        return text.ToString();
    }

    private IFCAnyHandle Units()
    {
        IFCAnyHandle length = _file.CreateInstance("IfcSIUnit");
        length.SetAttribute("UnitType", IFCData.CreateEnumeration("LENGTHUNIT"));
        length.SetAttribute("Prefix", IFCData.CreateEnumeration("MILLI"));
        length.SetAttribute("Name", IFCData.CreateEnumeration("METRE"));
        IFCAnyHandle area = _file.CreateInstance("IfcSIUnit");
        area.SetAttribute("UnitType", IFCData.CreateEnumeration("AREAUNIT"));
        area.SetAttribute("Name", IFCData.CreateEnumeration("SQUARE_METRE"));
        IFCAnyHandle angle = _file.CreateInstance("IfcSIUnit");
        angle.SetAttribute("UnitType", IFCData.CreateEnumeration("PLANEANGLEUNIT"));
        angle.SetAttribute("Name", IFCData.CreateEnumeration("RADIAN"));
        IFCAnyHandle units = _file.CreateInstance("IfcUnitAssignment");
        units.SetAttribute("Units", new HashSet<IFCAnyHandle> { length, area, angle });
        return units;
    }

    private IFCAnyHandle Spatial(string type, string name, IFCAnyHandle? relativeTo, out IFCAnyHandle placement)
    {
        IFCAnyHandle spatial = Root(type, Fresh());
        spatial.SetAttribute("Name", name);
        placement = LocalPlacement(relativeTo, XYZ.Zero, null);
        spatial.SetAttribute("ObjectPlacement", placement);
        spatial.SetAttribute("CompositionType", IFCData.CreateEnumeration("ELEMENT"));
        return spatial;
    }

    private void Aggregate(IFCAnyHandle whole, IFCAnyHandle part) => AggregateMany(whole, new List<IFCAnyHandle> { part });

    private void AggregateMany(IFCAnyHandle whole, List<IFCAnyHandle> parts)
    {
        IFCAnyHandle relation = Root("IfcRelAggregates", Fresh());
        relation.SetAttribute("RelatingObject", whole);
        relation.SetAttribute("RelatedObjects", new HashSet<IFCAnyHandle>(parts));
    }

    private IFCAnyHandle Point(XYZ p)
    {
        IFCAnyHandle point = _file.CreateInstance("IfcCartesianPoint");
        point.SetAttribute("Coordinates", new List<double> { p.X * MmPerFoot, p.Y * MmPerFoot, p.Z * MmPerFoot });
        return point;
    }

    private IFCAnyHandle Point2(double x, double y)
    {
        IFCAnyHandle point = _file.CreateInstance("IfcCartesianPoint");
        point.SetAttribute("Coordinates", new List<double> { x * MmPerFoot, y * MmPerFoot });
        return point;
    }

    private IFCAnyHandle Direction(XYZ d)
    {
        IFCAnyHandle direction = _file.CreateInstance("IfcDirection");
        direction.SetAttribute("DirectionRatios", new List<double> { d.X, d.Y, d.Z });
        return direction;
    }

    private IFCAnyHandle Placement3D(XYZ location, XYZ? refDirection)
    {
        IFCAnyHandle placement = _file.CreateInstance("IfcAxis2Placement3D");
        placement.SetAttribute("Location", Point(location));
        if (refDirection is not null)
        {
            placement.SetAttribute("Axis", Direction(XYZ.BasisZ));
            placement.SetAttribute("RefDirection", Direction(refDirection));
        }
        return placement;
    }

    private IFCAnyHandle LocalPlacement(IFCAnyHandle? relativeTo, XYZ location, XYZ? refDirection)
    {
        IFCAnyHandle placement = _file.CreateInstance("IfcLocalPlacement");
        if (relativeTo is not null) placement.SetAttribute("PlacementRelTo", relativeTo);
        placement.SetAttribute("RelativePlacement", Placement3D(location, refDirection));
        return placement;
    }

    /// <summary>A 'Body' of the box between two corners (relative to the product's placement), as a swept rectangle.</summary>
    private IFCAnyHandle BoxBody(XYZ min, XYZ max)
    {
        IFCAnyHandle polyline = _file.CreateInstance("IfcPolyline");
        polyline.SetAttribute("Points", new List<IFCAnyHandle>
        {
            Point2(min.X, min.Y), Point2(max.X, min.Y), Point2(max.X, max.Y), Point2(min.X, max.Y), Point2(min.X, min.Y),
        });
        IFCAnyHandle profile = _file.CreateInstance("IfcArbitraryClosedProfileDef");
        profile.SetAttribute("ProfileType", IFCData.CreateEnumeration("AREA"));
        profile.SetAttribute("OuterCurve", polyline);
        IFCAnyHandle solid = _file.CreateInstance("IfcExtrudedAreaSolid");
        solid.SetAttribute("SweptArea", profile);
        solid.SetAttribute("Position", Placement3D(new XYZ(0, 0, min.Z), null));
        solid.SetAttribute("ExtrudedDirection", Direction(XYZ.BasisZ));
        solid.SetAttribute("Depth", (max.Z - min.Z) * MmPerFoot);
        IFCAnyHandle representation = _file.CreateInstance("IfcShapeRepresentation");
        representation.SetAttribute("ContextOfItems", _context);
        representation.SetAttribute("RepresentationIdentifier", "Body");
        representation.SetAttribute("RepresentationType", "SweptSolid");
        representation.SetAttribute("Items", new HashSet<IFCAnyHandle> { solid });
        IFCAnyHandle shape = _file.CreateInstance("IfcProductDefinitionShape");
        shape.SetAttribute("Representations", new List<IFCAnyHandle> { representation });
        return shape;
    }
}
