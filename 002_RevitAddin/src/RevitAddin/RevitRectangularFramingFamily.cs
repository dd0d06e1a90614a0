/*
 * Builds a structural beam, brace or column family from an installed family template and loads it
 * into the project as a single named type. Each public Load routes through LoadAuthored, which
 * finds the template, opens a private family document and runs one authoring routine inside one
 * transaction there. It then loads the committed family into the project and renames it there in
 * Adopt. Authoring routines return null on success or a reason string, and Step turns Revit
 * refusals into such reasons. LoadAuthored logs any reason or exception as a warning and returns
 * null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Authors a rectangular or round structural family from the product's own structural
/// family template and loads it into a project. Each family is authored in one transaction
/// against a private family document, committed or rolled back by Revit, and then adopted
/// into the project under the requested family and type names.
/// </summary>
internal static class RevitRectangularFramingFamily
{
    /// <summary>
    /// Extrudes a column over the template's lower and upper level through its Width and
    /// Depth reference planes, locks the solid's sides and top to them, and then sizes the
    /// section through the template's own Width and Depth parameters.
    /// </summary>
    /// <returns>
    /// <c>null</c> when the template resizes exactly as asked; otherwise the reason, for the
    /// loader's warning.
    /// </returns>
    private static string? AuthorColumn(
        global::Autodesk.Revit.DB.Document authored,
        RectangularFramingFamily family,
        ILogger log)
    {
        // Read yields null unless the template has exactly two levels, labelled Width and Depth
        // dimensions that each measure two reference planes, a plan view on the lower level and an
        // elevation view.
        var scaffold = ColumnScaffold.Read(authored);
        if (scaffold is null)
        {
            return "the template has no lower and upper level, Width and Depth reference planes,"
                + " and plan and elevation views";
        }

        // The solid is extruded over the template's own two levels through its own four section
        // edges; the alignments below lock that relationship so the parameters drive the solid.
        var solid = scaffold.Extrude(authored);
        // A lock failure returns before material or size are touched, and LoadAuthored then leaves
        // the transaction uncommitted.
        string? locked = Step(
            "lock the column's sides and top to its planes and upper level",
            () => scaffold.Lock(authored, solid));
        if (locked is not null)
        {
            return locked;
        }

        // The result of setting the material class is not checked; a template without that
        // parameter is skipped silently.
        SetStructuralMaterialClass(authored, family.Class);

        // The returned reason is ignored here, so a material failure is only logged by
        // DrawInStructuralMaterial and column authoring goes on.
        DrawInStructuralMaterial(authored, solid, family, log);

        var manager = authored.FamilyManager;
        // Revit's internal length unit is the foot, so 0.3 m becomes about 0.984 ft; the
        // bounding-box check below compares against these converted values.
        double width = global::Autodesk.Revit.DB.UnitUtils.ConvertToInternalUnits(
            family.WidthMeters, global::Autodesk.Revit.DB.UnitTypeId.Meters);
        double depth = global::Autodesk.Revit.DB.UnitUtils.ConvertToInternalUnits(
            family.DepthMeters, global::Autodesk.Revit.DB.UnitTypeId.Meters);
        // Setting the labelled parameters moves their reference planes, and the locked alignments
        // carry the solid's sides with them. Regenerate runs inside the step so a refused
        // regeneration also comes back as a reason.
        string? sized = Step(
            "size the section by its Width and Depth",
            () =>
            {
                manager.Set(scaffold.Width, width);
                manager.Set(scaffold.Depth, depth);
                authored.Regenerate();
            });
        if (sized is not null)
        {
            return sized;
        }

        // The column was sketched on the lower level, so its section lies in X and Y. Both spans
        // must equal the requested sizes within 1e-6 ft, or the parameters did not drive the
        // solid.
        var box = solid.get_BoundingBox(null);
        if (Math.Abs(box.Max.X - box.Min.X - width) > 1e-6
            || Math.Abs(box.Max.Y - box.Min.Y - depth) > 1e-6)
        {
            return "the column's extrusion does not follow its Width and Depth planes";
        }

        // The type is named only after the geometry check has passed.
        NameTheType(authored, family);
        return null;
    }

    /// <summary>True when a family template for <paramref name="member"/> is installed.</summary>
    public static bool TemplateInstalled(
        global::Autodesk.Revit.DB.Document doc,
        StructuralMember member) =>
        TemplatePath(doc, member) is not null;

    /// <summary>
    /// Loads the rectangular framing family into <paramref name="doc"/> and returns its single
    /// family type — or <c>null</c> when the product has no template or Revit refuses
    /// the composition. The reason is logged before returning, so an apply-loop caller only
    /// needs to skip the profile.
    /// </summary>
    public static global::Autodesk.Revit.DB.FamilySymbol? Load(
        global::Autodesk.Revit.DB.Document doc,
        RectangularFramingFamily family,
        ILogger log)
    {
        // Columns get a new extrusion locked to the template's planes; other members resize the
        // template's existing extrusion. RequiresNativeRectangle doubles as the flag that stamps
        // the family itself in Adopt.
        return LoadAuthored(
            doc,
            family.Member,
            family.FamilyName,
            family.TypeName,
            family.RequiresNativeRectangle,
            authored => family.Member == StructuralMember.Column
                ? AuthorColumn(authored, family, log)
                : Author(authored, family, log),
            log);
    }

    /// <summary>
    /// Round columns always use the column template and never stamp the family itself; Adopt still
    /// stamps the type when it finds one.
    /// </summary>
    public static global::Autodesk.Revit.DB.FamilySymbol? Load(
        global::Autodesk.Revit.DB.Document doc,
        RoundColumnFamily family,
        ILogger log)
    {
        return LoadAuthored(
            doc,
            StructuralMember.Column,
            family.FamilyName,
            family.TypeName,
            stampFamily: false,
            authored => AuthorRoundColumn(authored, family, log),
            log);
    }

    /// <summary>
    /// Runs the shared pipeline: template lookup, private family document, authoring inside one
    /// transaction, commit, LoadFamily into doc, then Adopt. A rejection, a failed commit or any
    /// exception logs a warning and yields null.
    /// </summary>
    private static global::Autodesk.Revit.DB.FamilySymbol? LoadAuthored(
        global::Autodesk.Revit.DB.Document doc,
        StructuralMember member,
        string familyName,
        string typeName,
        bool stampFamily,
        Func<global::Autodesk.Revit.DB.Document, string?> author,
        ILogger log)
    {
        // With no template the method returns before any document is opened, so there is nothing
        // to close.
        string? templatePath = TemplatePath(doc, member);
        if (templatePath is null)
        {
            log.Warning(
                "forward apply: no Structural {Member} family template is installed; '{Family}' not created",
                member,
                familyName);
            return null;
        }

        // Opening happens before the try block, so a failure to open propagates to the caller and
        // the finally block does not run.
        var authored = RevitDocumentWriteGuard.OpenAuthoredFamilyDocument(
            doc.Application,
            templatePath);
        try
        {
            global::Autodesk.Revit.DB.Family loaded;
            // The transaction label passes the member with " Family" appended, for example "Column
            // Family", together with the family name.
            using (var transaction = RevitDocumentWriteGuard.NewAuthoredFamilyTransaction(
                authored,
                FennoRaTransactionName.For(TransactionOp.Authoring, $"{member} Family", familyName)))
            {
                transaction.Start();
                // Returning from inside the using block disposes the started transaction without
                // committing it, so the authored changes are not kept.
                if (author(authored) is { } rejected)
                {
                    log.Warning(
                        "forward apply: '{Family}' not created: {Reason}",
                        familyName,
                        rejected);
                    return null;
                }

                // Revit can still roll back at commit time when its failure handling rejects the
                // result. In that case nothing is loaded.
                if (transaction.Commit() != global::Autodesk.Revit.DB.TransactionStatus.Committed)
                {
                    log.Warning(
                        "forward apply: '{Family}' not created: Revit rolled its geometry back",
                        familyName);
                    return null;
                }
            }

            // Loading happens only after the transaction has committed and been disposed.
            // KeepExistingFamily.Instance is passed as the load options that Revit consults when a
            // family of the same name is already in doc.
            loaded = authored.LoadFamily(doc, KeepExistingFamily.Instance);
            return Adopt(doc, loaded, member, familyName, typeName, stampFamily);
        }
        catch (Exception ex)
        {
            // This also catches failures raised in Adopt and exceptions that Step does not
            // convert, such as the System InvalidOperationException thrown by DeclareSection.
            log.Warning(ex, "forward apply: '{Family}' not created", familyName);
            return null;
        }
        finally
        {
            // This runs after success, rejection or exception once the family document is open.
            RevitDocumentWriteGuard.CloseAuthoredFamilyDocument(authored);

            // LoadFamily replaces the family; a cached symbol set would still resolve
            // symbols from the prior generation.
            RevitCreatorSupport.InvalidateFamilySymbols();
        }
    }

    /// <summary>
    /// Candidate paths are built from the application's family-template folder and the member's
    /// template file names. The first existing file, in CandidatePaths order, wins, and null means
    /// none is installed.
    /// </summary>
    private static string? TemplatePath(
        global::Autodesk.Revit.DB.Document doc,
        StructuralMember member) =>
        FamilyTemplateProbe.CandidatePaths(
                doc.Application.FamilyTemplatePath,
                RectangularFramingFamily.TemplateFileNames(member))
            .FirstOrDefault(File.Exists);

    /// <summary>
    /// Resizes the template's existing extrusion instead of creating a new one. The section lies in
    /// the Y–Z plane, with width along Y and depth along Z, and is recentred on the origin.
    /// </summary>
    private static string? Author(
        global::Autodesk.Revit.DB.Document authored,
        RectangularFramingFamily family,
        ILogger log)
    {
        // The template holds exactly one extrusion; it is resized by moving the reference
        // planes its section is bound to.
        var extrusion = new global::Autodesk.Revit.DB.FilteredElementCollector(authored)
            .OfClass(typeof(global::Autodesk.Revit.DB.Extrusion))
            .Cast<global::Autodesk.Revit.DB.Extrusion>()
            .ToArray();
        // The list pattern accepts exactly one element, so templates with zero or several
        // extrusions are rejected.
        if (extrusion is not [{ } template])
        {
            return "the template does not hold exactly one extrusion to size";
        }

        SetStructuralMaterialClass(authored, family.Class);

        double widthInternal = global::Autodesk.Revit.DB.UnitUtils.ConvertToInternalUnits(
            family.WidthMeters, global::Autodesk.Revit.DB.UnitTypeId.Meters);
        double depthInternal = global::Autodesk.Revit.DB.UnitUtils.ConvertToInternalUnits(
            family.DepthMeters, global::Autodesk.Revit.DB.UnitTypeId.Meters);
        // Each side of the solid's box has a reference plane on it; each is moved onto the
        // requested half-width or half-depth around the origin.
        var box = template.get_BoundingBox(null);
        var referencePlanes = new global::Autodesk.Revit.DB.FilteredElementCollector(authored)
            .OfClass(typeof(global::Autodesk.Revit.DB.ReferencePlane))
            .Cast<global::Autodesk.Revit.DB.ReferencePlane>()
            .ToArray();
        // Each entry holds an axis, the side's current coordinate from the box, and its target
        // coordinate. For a 0.3 m width (0.984 ft), the sides at Min.Y and Max.Y move to -0.492 ft
        // and +0.492 ft.
        var boundingSides = new (global::Autodesk.Revit.DB.XYZ Axis, double At, double Size)[]
        {
            (global::Autodesk.Revit.DB.XYZ.BasisY, box.Min.Y, -widthInternal / 2),
            (global::Autodesk.Revit.DB.XYZ.BasisY, box.Max.Y, widthInternal / 2),
            (global::Autodesk.Revit.DB.XYZ.BasisZ, box.Min.Z, -depthInternal / 2),
            (global::Autodesk.Revit.DB.XYZ.BasisZ, box.Max.Z, depthInternal / 2),
        };
        foreach (var (axis, at, size) in boundingSides)
        {
            // A plane matches when its normal is parallel to the axis in either direction (within
            // 1e-9) and its bubble end lies on the box side's coordinate (within 1e-6 ft).
            var boundingPlane = referencePlanes.FirstOrDefault(plane =>
                Math.Abs(Math.Abs(plane.Normal.DotProduct(axis)) - 1) < 1e-9
                && Math.Abs(plane.BubbleEnd.DotProduct(axis) - at) < 1e-6);
            // Returning mid-loop leaves earlier planes moved, but the caller does not commit, so
            // those moves are not kept.
            if (boundingPlane is null)
            {
                return "the template's extrusion has no reference plane on each side of its section";
            }

            // The move is relative, target minus current. A side at -0.25 ft heading for -0.492 ft
            // moves by -0.242 ft along the axis.
            global::Autodesk.Revit.DB.ElementTransformUtils.MoveElement(
                authored,
                boundingPlane.Id,
                axis.Multiply(size - at));
        }

        NameTheType(authored, family);
        if (family.RequiresNativeRectangle)
        {
            // Only families that need a native rectangle declare the Revit section shape. That
            // shape also sets the built-in structural width and depth to the same internal sizes.
            string? bindingProfile = DeclareSection(
                authored,
                family.Class,
                widthInternal,
                depthInternal);
            if (bindingProfile is not null)
            {
                return bindingProfile;
            }
        }

        // A material failure is fatal only for native-rectangle families; for others
        // DrawInStructuralMaterial has already logged it and authoring goes on.
        if (DrawInStructuralMaterial(authored, template, family, log) is { } rejected
            && family.RequiresNativeRectangle)
        {
            return rejected;
        }

        // Until this regeneration the extrusion has not followed the moved planes, so the box
        // check below must come after it.
        if (Step("resize the section to its reference planes", authored.Regenerate) is { } rebound)
        {
            return rebound;
        }

        // The box is re-read after regeneration. The Y span must equal the width and the Z span
        // the depth, each within 1e-6 ft.
        var resized = template.get_BoundingBox(null);
        if (Math.Abs(resized.Max.Y - resized.Min.Y - widthInternal) > 1e-6
            || Math.Abs(resized.Max.Z - resized.Min.Z - depthInternal) > 1e-6)
        {
            return "the template's extrusion does not follow its section planes";
        }

        return null;
    }

    /// <summary>
    /// Declares the owner family's rectangular structural section shape and sets its
    /// structural width and depth parameters.
    /// </summary>
    /// <returns><c>null</c> once Revit has taken the section; otherwise the reason.</returns>
    private static string? DeclareSection(
        global::Autodesk.Revit.DB.Document authored,
        StructuralMaterialClass material,
        double width,
        double depth) => Step("declare the solid rectangular section", () =>
        {
            // Concrete maps to ConcreteRectangle; wood, steel and any other class all map to
            // RectangularBar.
            authored.OwnerFamily.StructuralSectionShape = material == StructuralMaterialClass.Concrete
                ? global::Autodesk.Revit.DB.Structure.StructuralSections.StructuralSectionShape.ConcreteRectangle
                : global::Autodesk.Revit.DB.Structure.StructuralSections.StructuralSectionShape.RectangularBar;
            var manager = authored.FamilyManager;
            // These throw System.InvalidOperationException, which Step does not catch. A missing
            // parameter therefore propagates out of Author and is logged by LoadAuthored's catch
            // rather than returned as a reason.
            var widthParameter = manager.get_Parameter(
                global::Autodesk.Revit.DB.BuiltInParameter.STRUCTURAL_SECTION_WIDTH)
                ?? throw new InvalidOperationException("The family has no structural width parameter.");
            var depthParameter = manager.get_Parameter(
                global::Autodesk.Revit.DB.BuiltInParameter.DEPTH)
                ?? throw new InvalidOperationException("The family has no structural depth parameter.");

            manager.Set(widthParameter, width);
            manager.Set(depthParameter, depth);
        });

    /// <summary>
    /// Unpacks the rectangular family's name, class and native-rectangle flag for the general
    /// overload.
    /// </summary>
    private static string? DrawInStructuralMaterial(
        global::Autodesk.Revit.DB.Document authored,
        global::Autodesk.Revit.DB.Extrusion solid,
        RectangularFramingFamily family,
        ILogger log) =>
        DrawInStructuralMaterial(
            authored,
            solid,
            family.FamilyName,
            family.Class,
            family.RequiresNativeRectangle,
            log);

    /// <summary>
    /// Logs the reason against the family name and still returns it, so each caller decides whether
    /// the failure is fatal.
    /// </summary>
    private static string? DrawInStructuralMaterial(
        global::Autodesk.Revit.DB.Document authored,
        global::Autodesk.Revit.DB.Extrusion solid,
        string familyName,
        StructuralMaterialClass materialClass,
        bool requiresNativeRectangle,
        ILogger log)
    {
        string? rejected = AssignStructuralMaterial(authored, solid, materialClass, requiresNativeRectangle);
        if (rejected is not null)
        {
            log.Warning(
                "forward apply: '{Family}' is drawn in its category's material: {Reason}",
                familyName,
                rejected);
        }

        return rejected;
    }

    /// <summary>Sets the owner family's material for model behaviour, when it has one.</summary>
    private static void SetStructuralMaterialClass(
        global::Autodesk.Revit.DB.Document authored,
        StructuralMaterialClass kind)
    {
        // The enum is cast to int because the parameter stores the material type as an integer.
        // The null-conditional skips templates that lack the parameter.
        authored.OwnerFamily
            .get_Parameter(global::Autodesk.Revit.DB.BuiltInParameter.FAMILY_STRUCT_MATERIAL_TYPE)
            ?.Set((int)ToRevit(kind));
    }

    private static void NameTheType(
        global::Autodesk.Revit.DB.Document authored,
        RectangularFramingFamily family)
    {
        NameTheType(authored, family.TypeName);
    }

    /// <summary>
    /// A family with no current type gets a new one under the name. Otherwise the current type is
    /// renamed, so no second type is added.
    /// </summary>
    private static void NameTheType(global::Autodesk.Revit.DB.Document authored, string typeName)
    {
        var manager = authored.FamilyManager;
        if (manager.CurrentType is null)
        {
            manager.NewType(typeName);
            return;
        }

        manager.RenameCurrentType(typeName);
    }

    /// <summary>Runs one authoring step; a Revit refusal becomes the returned reason.</summary>
    private static string? Step(string what, Action step)
    {
        try
        {
            step();
            return null;
        }
        catch (global::Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            return "Revit could not " + what + ": " + ex.Message;
        }
    }

    /// <summary>
    /// Binds the extrusion's material to a family material parameter — the family's own
    /// Structural Material, or a new instance material parameter when the family needs a
    /// native rectangular section — and gives that parameter a material named after the
    /// material class, creating it when the family document has none.
    /// </summary>
    private static string? AssignStructuralMaterial(
        global::Autodesk.Revit.DB.Document authored,
        global::Autodesk.Revit.DB.Extrusion extrusion,
        StructuralMaterialClass materialClass,
        bool requiresNativeRectangle)
    {
        var manager = authored.FamilyManager;
        // Read before the write step so a template that carries no structural-material slot
        // is reported instead of faulting the transaction.
        var structural = manager.get_Parameter(
            global::Autodesk.Revit.DB.BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
        // Native-rectangle families add their own material parameter, so for them a missing
        // Structural Material parameter is no reason to stop.
        if (structural is null && !requiresNativeRectangle)
        {
            return "the template has no Structural Material parameter";
        }

        return Step(
            "draw the extrusion in the family's Structural Material",
            () =>
            {
                // A new instance material parameter is added on each call for native-rectangle
                // families. Otherwise structural is non-null here because the null case returned
                // above.
                var parameter = requiresNativeRectangle
                    ? manager.AddParameter(
                        "Lanlafen AI Body Material",
                        global::Autodesk.Revit.DB.GroupTypeId.Materials,
                        global::Autodesk.Revit.DB.SpecTypeId.Reference.Material,
                        isInstance: true)
                    : structural!;
                // The material is named after the enum member, for example Concrete gives
                // "Concrete". An exact name match in the family document is reused; otherwise a
                // material of that name is created.
                string name = materialClass.ToString();
                var material = new global::Autodesk.Revit.DB.FilteredElementCollector(authored)
                    .OfClass(typeof(global::Autodesk.Revit.DB.Material))
                    .FirstOrDefault(existing => existing.Name == name)?.Id
                    ?? global::Autodesk.Revit.DB.Material.Create(authored, name);
                // The chosen parameter's value is set to the material's element id.
                manager.Set(parameter, material);

                // The extrusion's own material parameter is the one bound to the family parameter
                // below.
                var solidParameter = extrusion.get_Parameter(
                    global::Autodesk.Revit.DB.BuiltInParameter.MATERIAL_ID_PARAM);
                var association = manager.GetAssociatedFamilyParameter(solidParameter);
                // An existing binding to a different family parameter is cleared first, and then
                // the solid is bound to the chosen parameter.
                if (association is not null && association.Id != parameter.Id)
                {
                    manager.AssociateElementParameterToFamilyParameter(solidParameter, null);
                }

                manager.AssociateElementParameterToFamilyParameter(solidParameter, parameter);
            });
    }

    /// <summary>
    /// Renames the loaded family and its single type in the target document and stamps them
    /// as created by this apply. Returns the adopted type, or <c>null</c> when the
    /// transaction did not commit.
    /// </summary>
    private static global::Autodesk.Revit.DB.FamilySymbol? Adopt(
        global::Autodesk.Revit.DB.Document doc,
        global::Autodesk.Revit.DB.Family loaded,
        StructuralMember member,
        string familyName,
        string typeName,
        bool stampFamily)
    {
        // This transaction is on the project document, separate from the already committed
        // family-document transaction.
        using var transaction = RevitDocumentWriteGuard.NewTransaction(
            doc,
            FennoRaTransactionName.For(TransactionOp.Authoring, $"{member} Family", familyName));
        transaction.Start();
        loaded.Name = familyName;

        if (stampFamily)
        {
            RevitMintedTypeStamp.Mark(loaded);
        }

        // The first type id that resolves to a FamilySymbol is used. With none, only the family is
        // renamed and the method returns null after committing.
        var symbol = loaded.GetFamilySymbolIds()
            .Select(doc.GetElement)
            .OfType<global::Autodesk.Revit.DB.FamilySymbol>()
            .FirstOrDefault();
        if (symbol is not null)
        {
            symbol.Name = typeName;
            RevitMintedTypeStamp.Mark(symbol);
        }

        // The symbol, possibly null, is returned only when the project transaction commits.
        return transaction.Commit() == global::Autodesk.Revit.DB.TransactionStatus.Committed
            ? symbol
            : null;
    }

    /// <summary>
    /// Wood and concrete map directly; every other class, including any added later, maps to Steel.
    /// </summary>
    private static global::Autodesk.Revit.DB.Structure.StructuralMaterialType ToRevit(StructuralMaterialClass material) =>
        material switch
        {
            StructuralMaterialClass.Wood => global::Autodesk.Revit.DB.Structure.StructuralMaterialType.Wood,
            StructuralMaterialClass.Concrete => global::Autodesk.Revit.DB.Structure.StructuralMaterialType.Concrete,
            _ => global::Autodesk.Revit.DB.Structure.StructuralMaterialType.Steel,
        };

    /// <summary>
    /// Authors the round-column family: declares its circular section, extrudes a circle of
    /// the requested diameter from the lower level to the upper one, locks its top to the
    /// upper level, and checks that the result is a vertical cylinder of that diameter.
    /// </summary>
    private static string? AuthorRoundColumn(
        global::Autodesk.Revit.DB.Document authored,
        RoundColumnFamily family,
        ILogger log)
    {
        // Levels are ordered by elevation, so lower and upper are chosen by height and not by
        // collection order.
        var levels = new global::Autodesk.Revit.DB.FilteredElementCollector(authored)
            .OfClass(typeof(global::Autodesk.Revit.DB.Level))
            .Cast<global::Autodesk.Revit.DB.Level>()
            .OrderBy(level => level.Elevation)
            .ToArray();
        // The first non-template elevation view is the one used to lock the top face to the upper
        // level.
        var elevation = new global::Autodesk.Revit.DB.FilteredElementCollector(authored)
            .OfClass(typeof(global::Autodesk.Revit.DB.View))
            .Cast<global::Autodesk.Revit.DB.View>()
            .FirstOrDefault(view => !view.IsTemplate
                && view.ViewType == global::Autodesk.Revit.DB.ViewType.Elevation);
        // The template must have exactly two levels and at least one elevation view.
        if (levels is not [var lower, var upper] || elevation is null)
        {
            return "the template has no lower and upper level and elevation view";
        }

        double radius = global::Autodesk.Revit.DB.UnitUtils.ConvertToInternalUnits(
            family.RadiusMeters,
            global::Autodesk.Revit.DB.UnitTypeId.Meters);
        // The diameter feeds the section parameters, and the radius drives the sketch and the
        // cylinder check.
        double diameter = 2 * radius;

        SetStructuralMaterialClass(authored, family.Class);

        // Unlike the rectangular column, the type is named before any geometry is built.
        NameTheType(authored, family.TypeName);

        if (DeclareRoundSection(authored, family.Class, diameter) is { } rejected)
        {
            return rejected;
        }

        // Regenerating applies the section parameters before the profile is sketched on the lower
        // level.
        authored.Regenerate();

        double baseElevation = lower.Elevation;
        var loop = new global::Autodesk.Revit.DB.CurveArray();
        // Arc.Create takes two ends and a point on the arc. The first half runs from (-r,0) to
        // (r,0) through (0,r), and the second returns through (0,-r), closing a circle at the
        // lower level's elevation.
        loop.Append(global::Autodesk.Revit.DB.Arc.Create(
            new global::Autodesk.Revit.DB.XYZ(-radius, 0, baseElevation),
            new global::Autodesk.Revit.DB.XYZ(radius, 0, baseElevation),
            new global::Autodesk.Revit.DB.XYZ(0, radius, baseElevation)));
        loop.Append(global::Autodesk.Revit.DB.Arc.Create(
            new global::Autodesk.Revit.DB.XYZ(radius, 0, baseElevation),
            new global::Autodesk.Revit.DB.XYZ(-radius, 0, baseElevation),
            new global::Autodesk.Revit.DB.XYZ(0, -radius, baseElevation)));
        var profile = new global::Autodesk.Revit.DB.CurveArrArray();
        profile.Append(loop);

        // A solid extrusion sketched on the lower level, as tall as the level gap; levels at 0 and
        // 10 ft give a 10 ft column.
        var solid = authored.FamilyCreate.NewExtrusion(
            true,
            profile,
            global::Autodesk.Revit.DB.SketchPlane.Create(authored, lower.Id),
            upper.Elevation - lower.Elevation);
        authored.Regenerate();

        string? locked = Step(
            "lock the round column's top to its upper level",
            () =>
            {
                // ComputeReferences makes the geometry's faces carry references, which
                // NewAlignment needs.
                using var alignmentOptions = new global::Autodesk.Revit.DB.Options { ComputeReferences = true };
                // The top face is the first planar face whose normal points mostly upward. First
                // throws a System exception if there is none, which Step does not convert.
                var topFace = solid.get_Geometry(alignmentOptions)
                    .OfType<global::Autodesk.Revit.DB.Solid>()
                    .SelectMany(body => body.Faces.Cast<global::Autodesk.Revit.DB.Face>())
                    .OfType<global::Autodesk.Revit.DB.PlanarFace>()
                    .First(candidate => candidate.FaceNormal.Z > 0.5);
                // Locking the alignment ties the top face to the upper level, so moving the level
                // changes the column's height.
                authored.FamilyCreate.NewAlignment(
                    elevation,
                    upper.GetPlaneReference(),
                    topFace.Reference).IsLocked = true;
                authored.Regenerate();
            });
        if (locked is not null)
        {
            return locked;
        }

        // The material result is ignored, so a failure is only logged and the column is still
        // built.
        DrawInStructuralMaterial(authored, solid, family.FamilyName, family.Class, requiresNativeRectangle: false, log);

        authored.Regenerate();

        // The extrusion's side faces must form a vertical cylinder at the authored radius.
        using var options = new global::Autodesk.Revit.DB.Options
        {
            // Fine detail level is requested so the side faces are read as they are drawn at their
            // most detailed.
            DetailLevel = global::Autodesk.Revit.DB.ViewDetailLevel.Fine,
        };
        var sideFaces = solid
            .get_Geometry(options)
            .OfType<global::Autodesk.Revit.DB.Solid>()
            .SelectMany(body => body.Faces.Cast<global::Autodesk.Revit.DB.Face>())
            .OfType<global::Autodesk.Revit.DB.CylindricalFace>()
            .ToArray();
        // There must be at least one cylindrical face. Each one's axis must be vertical within
        // 1e-6, and both radius vectors must measure the authored radius within 1e-6 ft.
        if (sideFaces.Length == 0
            || sideFaces.Any(cylinder =>
                Math.Abs(Math.Abs(cylinder.Axis.Z) - 1) > 1e-6
                || Math.Abs(cylinder.get_Radius(0).GetLength() - radius) > 1e-6
                || Math.Abs(cylinder.get_Radius(1).GetLength() - radius) > 1e-6))
        {
            // The diameter is reported in feet with six decimals, for example 0.984252 ft for 0.3
            // m.
            return $"the round column's extrusion does not form a vertical cylinder at its authored diameter ({diameter:F6} ft)";
        }

        return null;
    }

    /// <summary>
    /// Concrete declares ConcreteRound and every other class declares RoundBar. The diameter goes
    /// into the common diameter parameter and into Width and Depth when the template carries them
    /// and they are writable; missing or read-only ones are skipped without failing.
    /// </summary>
    private static string? DeclareRoundSection(
        global::Autodesk.Revit.DB.Document authored,
        StructuralMaterialClass material,
        double diameter) => Step("declare the circular structural section", () =>
        {
            authored.OwnerFamily.StructuralSectionShape = material == StructuralMaterialClass.Concrete
                ? global::Autodesk.Revit.DB.Structure.StructuralSections.StructuralSectionShape.ConcreteRound
                : global::Autodesk.Revit.DB.Structure.StructuralSections.StructuralSectionShape.RoundBar;
            var manager = authored.FamilyManager;
            var diameterParameter = manager.get_Parameter(
                global::Autodesk.Revit.DB.BuiltInParameter.STRUCTURAL_SECTION_COMMON_DIAMETER);
            if (diameterParameter is not null
                && !diameterParameter.IsReadOnly)
            {
                manager.Set(diameterParameter, diameter);
            }
            foreach (string name in BoundingSectionParameters)
            {
                var parameter = manager.get_Parameter(name);
                if (parameter is not null && !parameter.IsReadOnly)
                {
                    manager.Set(parameter, diameter);
                }
            }
        });

    /// <summary>
    /// The template's bounding-dimension parameters that a round section's diameter also sets,
    /// when the template carries them and they are writable.
    /// </summary>
    private static readonly string[] BoundingSectionParameters = ["Width", "Depth"];

    /// <summary>
    /// The column template's two levels, its Width and Depth parameters with the reference
    /// planes their dimensions measure, the plan view on the lower level, and an elevation view.
    /// </summary>
    private sealed record ColumnScaffold(
        global::Autodesk.Revit.DB.Level Lower,
        global::Autodesk.Revit.DB.Level Upper,
        global::Autodesk.Revit.DB.FamilyParameter Width,
        global::Autodesk.Revit.DB.FamilyParameter Depth,
        IReadOnlyList<global::Autodesk.Revit.DB.ReferencePlane> Sides,
        global::Autodesk.Revit.DB.ViewPlan Plan,
        global::Autodesk.Revit.DB.View Elevation)
    {
        /// <summary>
        /// Collects the template's scaffold in one pass. It returns null instead of throwing when
        /// any piece is missing, so AuthorColumn can report a reason.
        /// </summary>
        public static ColumnScaffold? Read(global::Autodesk.Revit.DB.Document authored)
        {
            var levels = new global::Autodesk.Revit.DB.FilteredElementCollector(authored)
                .OfClass(typeof(global::Autodesk.Revit.DB.Level))
                .Cast<global::Autodesk.Revit.DB.Level>()
                .OrderBy(level => level.Elevation)
                .ToArray();
            // Each dimension is paired with its label and the reference planes it measures. Only
            // labelled dimensions measuring exactly two planes are kept.
            var scaffold = new global::Autodesk.Revit.DB.FilteredElementCollector(authored)
                .OfClass(typeof(global::Autodesk.Revit.DB.Dimension))
                .Cast<global::Autodesk.Revit.DB.Dimension>()
                .Select(dimension => (
                    Label: LabelOf(dimension),
                    Planes: PlanesOf(authored, dimension)))
                .Where(entry => entry.Label is not null && entry.Planes.Length == 2)
                .Select(entry => (Label: entry.Label!, Planes: entry.Planes!))
                .ToArray();
            // With no match, FirstOrDefault on the tuple array gives a default tuple whose Label
            // is null, which the check below catches.
            var width = scaffold.FirstOrDefault(entry => entry.Label.Definition.Name == "Width");
            var depth = scaffold.FirstOrDefault(entry => entry.Label.Definition.Name == "Depth");
            var cuts = new global::Autodesk.Revit.DB.FilteredElementCollector(authored)
                .OfClass(typeof(global::Autodesk.Revit.DB.View))
                .Cast<global::Autodesk.Revit.DB.View>()
                .Where(view => !view.IsTemplate)
                .ToArray();
            // Exactly two levels and both labelled dimensions are required before any views are
            // considered.
            if (levels is not [var lower, var upper]
                || width.Label is null
                || depth.Label is null)
            {
                return null;
            }

            // The plan view must be generated from the lower level, because the side alignments
            // are drawn in it.
            var plan = cuts.OfType<global::Autodesk.Revit.DB.ViewPlan>()
                .FirstOrDefault(view =>
                    view.GenLevel?.Id == lower.Id);
            var elevation = cuts.FirstOrDefault(
                view => view.ViewType == global::Autodesk.Revit.DB.ViewType.Elevation);
            // Sides lists the two width planes and then the two depth planes. Extrude later splits
            // them by the direction of their normals.
            return plan is not null && elevation is not null
                ? new ColumnScaffold(
                    lower,
                    upper,
                    width.Label,
                    depth.Label,
                    width.Planes
                        .Concat(depth.Planes)
                        .ToArray(),
                    plan,
                    elevation)
                : null;
        }

        /// <summary>
        /// The dimension's label parameter, or <c>null</c> when Revit refuses to report one.
        /// </summary>
        private static global::Autodesk.Revit.DB.FamilyParameter? LabelOf(
            global::Autodesk.Revit.DB.Dimension dimension)
        {
            // Reading FamilyLabel can raise Revit's InvalidOperationException; such a dimension is
            // treated as unlabelled and filtered out by Read.
            try
            {
                return dimension.FamilyLabel;
            }
            catch (global::Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// References that resolve to anything other than a reference plane are dropped, so the
        /// two-plane filter in Read counts planes only.
        /// </summary>
        private static global::Autodesk.Revit.DB.ReferencePlane[] PlanesOf(
            global::Autodesk.Revit.DB.Document authored,
            global::Autodesk.Revit.DB.Dimension dimension) =>
            dimension.References
                .Cast<global::Autodesk.Revit.DB.Reference>()
                .Select(reference => authored.GetElement(reference))
                .OfType<global::Autodesk.Revit.DB.ReferencePlane>()
                .ToArray();

        /// <summary>
        /// Extrudes the rectangle the four sides bound from the lower level up to the upper one.
        /// </summary>
        public global::Autodesk.Revit.DB.Extrusion Extrude(
            global::Autodesk.Revit.DB.Document authored)
        {
            // Planes with normals mostly along X bound the width, and their bubble-end X values
            // sorted give its two edges. Planes at -0.5 and 0.5 ft give width[0] = -0.5 and
            // width[1] = 0.5.
            double[] width = Sides
                .Where(plane => Math.Abs(plane.Normal.X) > 0.5)
                .Select(plane => plane.BubbleEnd.X)
                .Order()
                .ToArray();
            double[] depth = Sides
                .Where(plane => Math.Abs(plane.Normal.Y) > 0.5)
                .Select(plane => plane.BubbleEnd.Y)
                .Order()
                .ToArray();
            double sketch = Lower.Elevation;
            // The corners go around the rectangle in order, so consecutive pairs form its four
            // edges.
            var corners = new global::Autodesk.Revit.DB.XYZ[]
            {
                new(width[0], depth[0], sketch),
                new(width[1], depth[0], sketch),
                new(width[1], depth[1], sketch),
                new(width[0], depth[1], sketch),
            };
            var loop = new global::Autodesk.Revit.DB.CurveArray();
            // The modulo joins the last corner back to the first, closing the loop.
            for (int i = 0; i < corners.Length; i++)
            {
                loop.Append(global::Autodesk.Revit.DB.Line.CreateBound(
                    corners[i],
                    corners[(i + 1) % corners.Length]));
            }

            var profile = new global::Autodesk.Revit.DB.CurveArrArray();
            profile.Append(loop);

            // A solid extrusion sketched on the lower level, as tall as the gap between the two
            // levels.
            var solid = authored.FamilyCreate.NewExtrusion(
                true,
                profile,
                global::Autodesk.Revit.DB.SketchPlane.Create(authored, Lower.Id),
                Upper.Elevation - Lower.Elevation);
            // Regenerating here lets Lock read the new solid's faces.
            authored.Regenerate();
            return solid;
        }

        /// <summary>
        /// Locks the solid's sides to the four side reference planes in the plan view and its
        /// top to the upper level in the elevation view.
        /// </summary>
        public void Lock(
            global::Autodesk.Revit.DB.Document authored,
            global::Autodesk.Revit.DB.Extrusion solid)
        {
            // ComputeReferences is required so each face exposes a Reference that NewAlignment can
            // lock.
            var options = new global::Autodesk.Revit.DB.Options { ComputeReferences = true };
            using var _ = options;
            var faces = solid.get_Geometry(options)
                .OfType<global::Autodesk.Revit.DB.Solid>()
                .SelectMany(body => body.Faces.Cast<global::Autodesk.Revit.DB.Face>())
                .OfType<global::Autodesk.Revit.DB.PlanarFace>()
                .ToArray();
            var alignments = new List<(
                global::Autodesk.Revit.DB.Reference Plane,
                global::Autodesk.Revit.DB.Reference Face,
                global::Autodesk.Revit.DB.View View)>();
            // Each side plane is paired with the solid face lying on it and aligned in the plan
            // view.
            alignments.AddRange(Sides.Select(side => (
                side.GetReference(),
                FaceOn(faces, side).Reference,
                (global::Autodesk.Revit.DB.View)Plan)));
            // The top face, the first one with a mostly upward normal, is aligned to the upper
            // level in the elevation view.
            alignments.Add((
                Upper.GetPlaneReference(),
                faces.First(candidate => candidate.FaceNormal.Z > 0.5).Reference,
                Elevation));
            // Each alignment is locked as soon as it is created, so later parameter changes move
            // the faces with their planes.
            foreach (var (plane, face, view) in alignments.ToArray())
            {
                authored.FamilyCreate
                    .NewAlignment(view, plane, face)
                    .IsLocked = true;
            }

            authored.Regenerate();
        }

        /// <summary>
        /// A face matches when its normal is parallel to the plane's normal in either direction
        /// (within 1e-9) and its origin lies on the plane (within 1e-6 ft). First throws if no face
        /// matches, and Step does not convert that exception.
        /// </summary>
        private static global::Autodesk.Revit.DB.PlanarFace FaceOn(
            global::Autodesk.Revit.DB.PlanarFace[] faces,
            global::Autodesk.Revit.DB.ReferencePlane side) =>
            faces.First(candidate =>
                Math.Abs(Math.Abs(candidate.FaceNormal.DotProduct(side.Normal)) - 1) < 1e-9
                && Math.Abs((candidate.Origin - side.BubbleEnd).DotProduct(side.Normal)) < 1e-6);
    }
}
