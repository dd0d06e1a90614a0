// Stand-in for Revit's API (Autodesk.Revit.DB): the contents of a new project document (the stand-in's
// default template).
namespace Autodesk.Revit.DB;

internal static class ProjectSeed
{
    private const double Mm = 1 / 304.8;

    /// <summary>
    /// Revit starts a new project from a template file, whereas this stub fills every new document
    /// with the fixed elements, types, views and families written out below.
    /// </summary>
    internal static void Fill(Document document)
    {
        ProjectInfo.Make(document);
        SiteLocation.Make(document);
        ProjectLocation.Make(document, "Internal");
        BasePoint.Make(document, survey: false);
        BasePoint.Make(document, survey: true);
        SunAndShadowSettings.Make(document);
        Phase.Make(document, "Existing");
        Phase.Make(document, "New Construction");

        ElementId concrete = Material.Create(document, "Concrete");
        Material.Create(document, "Glass");
        Material.Create(document, "Default");

        var wall = ElementType.Make<WallType>(document, "Basic Wall", "Generic - 200mm", BuiltInCategory.OST_Walls);
        wall.Data["Kind"] = WallKind.Basic;
        wall.Data[HostObjAttributes.StructureKey] = Layers(200 * Mm, concrete);
        var curtain = ElementType.Make<WallType>(document, "Curtain Wall", "Curtain Wall", BuiltInCategory.OST_Walls);
        curtain.Data["Kind"] = WallKind.Curtain;
        CurtainGrid.DeclareTypeParameters(curtain);
        // Revit's template's rectangular mullion type, its sizes at the ids the project reads them by.
        var mullion = ElementType.Make<MullionType>(document, "Rectangular Mullion", "50 x 150mm", BuiltInCategory.OST_CurtainWallMullions);
        mullion.DeclareParameter(BuiltInParameter.RECT_MULLION_THICK, StorageType.Double, 150 * Mm, name: "Thickness");
        mullion.DeclareParameter(BuiltInParameter.RECT_MULLION_WIDTH1, StorageType.Double, 25 * Mm, name: "Width on Side 1");
        mullion.DeclareParameter(BuiltInParameter.RECT_MULLION_WIDTH2, StorageType.Double, 25 * Mm, name: "Width on Side 2");
        var floor = ElementType.Make<FloorType>(document, "Floor", "Generic 150mm", BuiltInCategory.OST_Floors);
        floor.Data[HostObjAttributes.StructureKey] = Layers(150 * Mm, concrete);
        var ceiling = ElementType.Make<CeilingType>(document, "Compound Ceiling", "Generic", BuiltInCategory.OST_Ceilings);
        ceiling.Data[HostObjAttributes.StructureKey] = Layers(50 * Mm, ElementId.InvalidElementId);
        var roof = ElementType.Make<RoofType>(document, "Basic Roof", "Generic - 400mm", BuiltInCategory.OST_Roofs);
        roof.Data[HostObjAttributes.StructureKey] = Layers(400 * Mm, concrete);

        var runType = ElementType.Make<Autodesk.Revit.DB.Architecture.StairsRunType>(document, "Monolithic Run", "50mm Tread 13mm Riser", BuiltInCategory.OST_StairsRuns);
        var landingType = ElementType.Make<Autodesk.Revit.DB.Architecture.StairsLandingType>(document, "Monolithic Landing", "300mm Thickness", BuiltInCategory.OST_Stairs);
        landingType.Data["Thickness"] = 300 * Mm;
        var stairsType = ElementType.Make<Autodesk.Revit.DB.Architecture.StairsType>(document, "Assembled Stair", "Stair", BuiltInCategory.OST_Stairs);
        stairsType.Data["RunType"] = runType.Id;
        stairsType.Data["LandingType"] = landingType.Id;
        stairsType.Data["MaxRiserHeight"] = 180 * Mm;
        stairsType.Data["MinTreadDepth"] = 280 * Mm;
        stairsType.Data["MinRunWidth"] = 1000 * Mm;
        ElementType.Make<Autodesk.Revit.DB.Architecture.RailingType>(document, "Railing", "900mm", BuiltInCategory.OST_StairsRailing);

        ElementType.Make<Autodesk.Revit.DB.Plumbing.PipeType>(document, "Pipe Types", "Default", BuiltInCategory.OST_PipeCurves);
        var coldWater = ElementType.Make<Autodesk.Revit.DB.Plumbing.PipingSystemType>(document, "Piping System", "Domestic Cold Water", BuiltInCategory.OST_PipingSystem);
        coldWater.Data["Classification"] = MEPSystemClassification.DomesticColdWater;
        ElementType.Make<Autodesk.Revit.DB.Mechanical.DuctType>(document, "Rectangular Duct", "Default", BuiltInCategory.OST_DuctCurves);
        var supply = ElementType.Make<Autodesk.Revit.DB.Mechanical.MechanicalSystemType>(document, "Duct System", "Supply Air", BuiltInCategory.OST_DuctSystem);
        supply.Data["Classification"] = MEPSystemClassification.SupplyAir;
        ElementType.Make<Autodesk.Revit.DB.Electrical.CableTrayType>(document, "Cable Tray with Fittings", "Default", BuiltInCategory.OST_CableTray);
        ElementType.Make<Autodesk.Revit.DB.Electrical.ConduitType>(document, "Conduit with Fittings", "Default", BuiltInCategory.OST_Conduit);

        ViewFamilyType plan = ViewFamilyType.Make(document, ViewFamily.FloorPlan, "Floor Plan");
        ViewFamilyType.Make(document, ViewFamily.CeilingPlan, "Ceiling Plan");
        ViewFamilyType threeD = ViewFamilyType.Make(document, ViewFamily.ThreeDimensional, "3D View");
        ViewFamilyType.Make(document, ViewFamily.Section, "Building Section");
        ViewFamilyType.Make(document, ViewFamily.Elevation, "Building Elevation");

        Level level = Level.Create(document, 0.0);
        level.Name = "Level 1";
        ViewPlan.Create(document, plan.Id, level.Id);
        View3D.CreateIsometric(document, threeD.Id);

        Family door = Family.Make(document, "M_Single-Flush", BuiltInCategory.OST_Doors, FamilyPlacementType.OneLevelBasedHosted);
        FamilySymbol.Make(document, door, "0915 x 2134mm", 915 * Mm, 150 * Mm, 2134 * Mm);
        Family window = Family.Make(document, "M_Fixed", BuiltInCategory.OST_Windows, FamilyPlacementType.OneLevelBasedHosted);
        FamilySymbol.Make(document, window, "0915 x 1220mm", 915 * Mm, 150 * Mm, 1220 * Mm);
        ElementType.Make<DimensionType>(document, "Linear Dimension Style", "Linear - 2.5mm Arial", BuiltInCategory.OST_WeakDims);
    }

    private static CompoundStructure Layers(double width, ElementId material)
    {
        CompoundStructure structure = CompoundStructure.CreateSimpleCompoundStructure(
            new List<CompoundStructureLayer> { new(width, MaterialFunctionAssignment.Structure, material) });
        structure.StructuralMaterialIndex = 0;
        return structure;
    }
}
