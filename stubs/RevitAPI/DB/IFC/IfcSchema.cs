// Stand-in for Revit's API (Autodesk.Revit.DB.IFC): the part of the IFC4 schema this stand-in's IFC
// files know: each entity's supertype and its own attributes in STEP order.
namespace Autodesk.Revit.DB.IFC;

internal static class IfcSchema
{
    internal sealed record Entity(string Name, string? Super, string[] Own, bool Abstract = false);

    /// <summary>
    /// Only the IFC4 entities listed below are known, not the whole schema. For any other name,
    /// Find gives null and Attributes gives an empty array, and IsSubTypeOf counts it a subtype
    /// only of itself.
    /// </summary>
    private static readonly Dictionary<string, Entity> Entities = new(StringComparer.OrdinalIgnoreCase);

    private static void E(string name, string? super, string own = "", bool isAbstract = false)
        => Entities[name] = new Entity(name, super, own.Length == 0 ? Array.Empty<string>() : own.Split(','), isAbstract);

    static IfcSchema()
    {
        E("IfcRoot", null, "GlobalId,OwnerHistory,Name,Description", true);
        E("IfcObjectDefinition", "IfcRoot", "", true);
        E("IfcObject", "IfcObjectDefinition", "ObjectType", true);
        E("IfcContext", "IfcObjectDefinition", "ObjectType,LongName,Phase,RepresentationContexts,UnitsInContext", true);
        E("IfcProject", "IfcContext");
        E("IfcProduct", "IfcObject", "ObjectPlacement,Representation", true);
        E("IfcElement", "IfcProduct", "Tag", true);
        E("IfcBuildingElement", "IfcElement", "", true);
        E("IfcBuiltElement", "IfcElement", "", true);
        foreach (string simple in new[] { "IfcWall", "IfcSlab", "IfcRoof", "IfcColumn", "IfcBeam", "IfcFooting", "IfcStair", "IfcStairFlight", "IfcRailing",
                     "IfcCovering", "IfcBuildingElementProxy", "IfcMember", "IfcPlate", "IfcCurtainWall", "IfcRamp" })
            E(simple, "IfcBuildingElement", "PredefinedType");
        E("IfcDoor", "IfcBuildingElement", "OverallHeight,OverallWidth,PredefinedType,OperationType,UserDefinedOperationType");
        E("IfcWindow", "IfcBuildingElement", "OverallHeight,OverallWidth,PredefinedType,PartitioningType,UserDefinedPartitioningType");
        E("IfcFeatureElement", "IfcElement", "", true);
        E("IfcFeatureElementSubtraction", "IfcFeatureElement", "", true);
        E("IfcOpeningElement", "IfcFeatureElementSubtraction", "PredefinedType");
        E("IfcDistributionElement", "IfcElement", "", true);
        E("IfcDistributionFlowElement", "IfcDistributionElement", "", true);
        E("IfcFlowSegment", "IfcDistributionFlowElement", "", true);
        foreach (string segment in new[] { "IfcPipeSegment", "IfcDuctSegment", "IfcCableCarrierSegment" }) E(segment, "IfcFlowSegment", "PredefinedType");
        E("IfcFurnishingElement", "IfcElement", "", true);
        E("IfcFurniture", "IfcFurnishingElement", "PredefinedType");
        E("IfcSpatialElement", "IfcProduct", "LongName", true);
        E("IfcSpatialStructureElement", "IfcSpatialElement", "CompositionType", true);
        E("IfcSite", "IfcSpatialStructureElement", "RefLatitude,RefLongitude,RefElevation,LandTitleNumber,SiteAddress");
        E("IfcBuilding", "IfcSpatialStructureElement", "ElevationOfRefHeight,ElevationOfTerrain,BuildingAddress");
        E("IfcBuildingStorey", "IfcSpatialStructureElement", "Elevation");
        E("IfcSpace", "IfcSpatialStructureElement", "PredefinedType,ElevationWithFlooring");
        E("IfcTypeObject", "IfcObjectDefinition", "ApplicableOccurrence,HasPropertySets", true);
        E("IfcTypeProduct", "IfcTypeObject", "RepresentationMaps,Tag");
        E("IfcElementType", "IfcTypeProduct", "ElementType", true);
        E("IfcRelationship", "IfcRoot", "", true);
        E("IfcRelDecomposes", "IfcRelationship", "", true);
        E("IfcRelAggregates", "IfcRelDecomposes", "RelatingObject,RelatedObjects");
        E("IfcRelVoidsElement", "IfcRelDecomposes", "RelatingBuildingElement,RelatedOpeningElement");
        E("IfcRelConnects", "IfcRelationship", "", true);
        E("IfcRelContainedInSpatialStructure", "IfcRelConnects", "RelatedElements,RelatingStructure");
        E("IfcRelFillsElement", "IfcRelConnects", "RelatingOpeningElement,RelatedBuildingElement");
        E("IfcRelDefines", "IfcRelationship", "", true);
        E("IfcRelDefinesByProperties", "IfcRelDefines", "RelatedObjects,RelatingPropertyDefinition");
        E("IfcRelDefinesByType", "IfcRelDefines", "RelatedObjects,RelatingType");
        E("IfcPropertyDefinition", "IfcRoot", "", true);
        E("IfcPropertySetDefinition", "IfcPropertyDefinition", "", true);
        E("IfcPropertySet", "IfcPropertySetDefinition", "HasProperties");
        E("IfcPropertyAbstraction", null, "", true);
        E("IfcProperty", "IfcPropertyAbstraction", "Name,Description", true);
        E("IfcSimpleProperty", "IfcProperty", "", true);
        E("IfcPropertySingleValue", "IfcSimpleProperty", "NominalValue,Unit");
        E("IfcRepresentationItem", null, "", true);
        E("IfcGeometricRepresentationItem", "IfcRepresentationItem", "", true);
        E("IfcPoint", "IfcGeometricRepresentationItem", "", true);
        E("IfcCartesianPoint", "IfcPoint", "Coordinates");
        E("IfcDirection", "IfcGeometricRepresentationItem", "DirectionRatios");
        E("IfcPlacement", "IfcGeometricRepresentationItem", "Location", true);
        E("IfcAxis2Placement2D", "IfcPlacement", "RefDirection");
        E("IfcAxis2Placement3D", "IfcPlacement", "Axis,RefDirection");
        E("IfcCurve", "IfcGeometricRepresentationItem", "", true);
        E("IfcBoundedCurve", "IfcCurve", "", true);
        E("IfcPolyline", "IfcBoundedCurve", "Points");
        E("IfcTrimmedCurve", "IfcBoundedCurve", "BasisCurve,Trim1,Trim2,SenseAgreement,MasterRepresentation");
        E("IfcCompositeCurve", "IfcBoundedCurve", "Segments,SelfIntersect");
        E("IfcConic", "IfcCurve", "Position", true);
        E("IfcCircle", "IfcConic", "Radius");
        E("IfcCompositeCurveSegment", "IfcGeometricRepresentationItem", "Transition,SameSense,ParentCurve");
        E("IfcSolidModel", "IfcGeometricRepresentationItem", "", true);
        E("IfcSweptAreaSolid", "IfcSolidModel", "SweptArea,Position", true);
        E("IfcExtrudedAreaSolid", "IfcSweptAreaSolid", "ExtrudedDirection,Depth");
        E("IfcProfileDef", null, "ProfileType,ProfileName", true);
        E("IfcArbitraryClosedProfileDef", "IfcProfileDef", "OuterCurve");
        E("IfcObjectPlacement", null, "", true);
        E("IfcLocalPlacement", "IfcObjectPlacement", "PlacementRelTo,RelativePlacement");
        E("IfcRepresentationContext", null, "ContextIdentifier,ContextType", true);
        E("IfcGeometricRepresentationContext", "IfcRepresentationContext", "CoordinateSpaceDimension,Precision,WorldCoordinateSystem,TrueNorth");
        E("IfcRepresentation", null, "ContextOfItems,RepresentationIdentifier,RepresentationType,Items", true);
        E("IfcShapeModel", "IfcRepresentation", "", true);
        E("IfcShapeRepresentation", "IfcShapeModel");
        E("IfcProductRepresentation", null, "Name,Description,Representations", true);
        E("IfcProductDefinitionShape", "IfcProductRepresentation");
        E("IfcUnitAssignment", null, "Units");
        E("IfcNamedUnit", null, "Dimensions,UnitType", true);
        E("IfcSIUnit", "IfcNamedUnit", "Prefix,Name");
        E("IfcConversionBasedUnit", "IfcNamedUnit", "Name,ConversionFactor");
        E("IfcMeasureWithUnit", null, "ValueComponent,UnitComponent");
        E("IfcDimensionalExponents", null,
            "LengthExponent,MassExponent,TimeExponent,ElectricCurrentExponent,ThermodynamicTemperatureExponent,AmountOfSubstanceExponent,LuminousIntensityExponent");
    }

    internal static Entity? Find(string name) => Entities.TryGetValue(name, out Entity? entity) ? entity : null;

    /// <summary>All attributes of an entity in STEP order (supertypes first).</summary>
    internal static string[] Attributes(string name)
    {
        var chain = new List<Entity>();
        for (Entity? e = Find(name); e is not null; e = e.Super is null ? null : Find(e.Super)) chain.Insert(0, e);
        return chain.SelectMany(e => e.Own).ToArray();
    }

    internal static bool IsSubTypeOf(string name, string super)
    {
        for (Entity? e = Find(name); e is not null; e = e.Super is null ? null : Find(e.Super))
            if (string.Equals(e.Name, super, StringComparison.OrdinalIgnoreCase)) return true;
        return string.Equals(name, super, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The schema's spelling of a type name read in capitals from a STEP file.</summary>
    internal static string Spelling(string name) => Find(name)?.Name ?? name;

    /// <summary>IfcSIUnit's Dimensions is derived (written as *).</summary>
    internal static bool IsDerived(string entity, string attribute)
        => attribute == "Dimensions" && string.Equals(entity, "IfcSIUnit", StringComparison.OrdinalIgnoreCase);
}
