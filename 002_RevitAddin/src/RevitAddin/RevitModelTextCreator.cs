/*
 * Turns a model-text command into a placed instance of a Generic Model family that holds one
 * ModelText element. SetActiveDocument must be called first, or CreateModelText only logs and
 * returns null. A family already loaded under the command's authored name is reused. Otherwise
 * AuthorAndLoadFamily opens a template, builds the text with its own type, sketch plane,
 * alignment, depth and material, and loads the result. Placement then runs in one transaction that
 * suppresses failures, and vertical text is turned to its yaw. A null command throws, and every
 * other failure on the creation path is logged and returns null.
 */
using System.IO;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Places forward-apply model text as exact Revit ModelText, not tessellated lines.
/// Each command carries IFC's full local basis.
/// </summary>
public sealed class RevitModelTextCreator : IModelTextCreator
{
    /// <summary>
    /// Template file names are tried in this order, so the metric template wins when both exist.
    /// </summary>
    private static readonly string[] TemplateFileNames =
        ["Metric Generic Model.rft", "Generic Model.rft"];

    private readonly ILogger _log;
    private Document? _activeDocument;

    public RevitModelTextCreator(ILogger log) => _log = log ?? throw new ArgumentNullException(nameof(log));

    public void SetActiveDocument(Document? document) => _activeDocument = document;

    /// <summary>
    /// Recognises instances by an ordinal, case-sensitive family-name prefix. A missing symbol or
    /// family yields false.
    /// </summary>
    internal static bool IsModelText(FamilyInstance instance) =>
        instance.Symbol?.Family?.Name.StartsWith("FennoRa_ModelText_", StringComparison.Ordinal) ?? false;

    /// <summary>
    /// Returns the placed instance's element id value, or null when the instance could not be
    /// placed or committed.
    /// </summary>
    public long? CreateModelText(CreateModelTextCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);

        Document? doc = _activeDocument;
        if (doc is null)
        {
            _log.Warning("forward apply: no active document; deferring model text {Name}", command.SourceName);
            return null;
        }
        Level? level = RevitCreatorSupport.ResolveNearestLevel(
            doc, command.LevelElevationMeters, command.LevelName);
        if (level is null)
        {
            _log.Warning("forward apply: no Level in document; skipping model text {Name}", command.SourceName);
            return null;
        }

        string familyName = command.AuthoredFamilyName();
        Family? family = FindLoadedFamily(doc, familyName);
        var freshlyAuthored = false;
        try
        {
            // Authoring and loading happen in a separate family document before the placement
            // transaction starts.
            if (family is null)
            {
                family = AuthorAndLoadFamily(doc, command);
                if (family is null) return null;
                freshlyAuthored = true;
            }

            FamilyInstance? instance = null;
            using Transaction tx = RevitDocumentWriteGuard.NewTransaction(doc,
                FennoRaTransactionName.For(TransactionOp.Create, "Model Text",
                    command.SourceName));
            tx.Start();
            FailureHandlingOptions failureOptions = tx.GetFailureHandlingOptions();
            // Apply failures are handed to the suppressing preprocessor, and the failure messages
            // are cleared if the transaction rolls back.
            failureOptions.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures());
            failureOptions.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(failureOptions);

            // Only a family authored by this call is renamed and stamped. A reused family is left
            // untouched.
            if (freshlyAuthored)
            {
                TryRenameFamily(family, familyName);
                RevitMintedTypeStamp.Mark(family);
            }

            FamilySymbol? symbol = family.GetFamilySymbolIds().Select(doc.GetElement)
                .OfType<FamilySymbol>().FirstOrDefault();
            // Returning here leaves the started transaction uncommitted, so its using disposal
            // rolls it back.
            if (symbol is null)
            {
                _log.Warning("forward apply: model text family '{Family}' has no FamilySymbol", family.Name);
                return null;
            }
            // The symbol is activated and the document regenerated before PlaceOnLevel uses the
            // symbol.
            if (!symbol.IsActive)
            {
                symbol.Activate();
                doc.Regenerate();
            }
            if (freshlyAuthored) RevitMintedTypeStamp.Mark(symbol);

            // The command's X and Y are in meters, and Z is relative to the chosen level.
            var center = new PointXY(command.LocationXMeters, command.LocationYMeters);
            var elevation = new LevelRelativeZ(command.LocationZMeters);
            instance = RevitFamilyCreator.PlaceOnLevel(doc, symbol, level, center, elevation);

            // Vertical text is authored in the family's XZ plane; turn it about the placement
            // point to the command's yaw.
            if (command.Basis.IsVerticalUp && Math.Abs(command.Basis.YawRadians) > 1e-9)
            {
                // The pivot height is the level's project elevation combined with the
                // level-relative Z through LevelZ.ToWorld, then converted back to feet for the
                // Revit axis.
                double elevationFeet = RevitLengthUnits.ToFeet(
                    LevelZ.ToWorld(elevation, RevitLengthUnits.ToMeters(RevitLevelElevation.ProjectFeet(level))).Meters);
                XYZ anchor = new(RevitLengthUnits.ToFeet(command.LocationXMeters),
                    RevitLengthUnits.ToFeet(command.LocationYMeters), elevationFeet);
                // The axis is a vertical line through the placement point, so the text spins in
                // place rather than swinging around the origin.
                ElementTransformUtils.RotateElement(doc, instance.Id,
                    Line.CreateBound(anchor, anchor + XYZ.BasisZ), command.Basis.YawRadians);
            }

            TransactionStatus status = tx.Commit();
            if (status != TransactionStatus.Committed)
            {
                _log.Warning("forward apply: model text {Name} not committed (status={Status})",
                    command.SourceName, status);
                return null;
            }

            return instance?.Id.Value;
        }
        catch (Exception ex)
        {
            // Any exception, including one from authoring or rotation, is logged here and becomes
            // a null result.
            _log.Error(ex, "forward apply: model text creation failed for {Name}", command.SourceName);
            return null;
        }
    }

    /// <summary>
    /// Returns null without loading anything when no template is found, no ModelTextType exists, or
    /// the geometry transaction does not commit.
    /// </summary>
    private Family? AuthorAndLoadFamily(Document doc, CreateModelTextCommand command)
    {
        string? template = ResolveTemplate(doc.Application);
        if (template is null)
        {
            _log.Warning("forward apply: no Generic Model family template ({Templates}) installed; skipping model text {Name}",
                string.Join(", ", TemplateFileNames), command.SourceName);
            return null;
        }

        // The family document is closed in the finally block on every exit path, including the
        // early returns.
        Document familyDoc = RevitDocumentWriteGuard.OpenAuthoredFamilyDocument(doc.Application, template);
        try
        {
            using Transaction group = RevitDocumentWriteGuard.NewAuthoredFamilyTransaction(familyDoc,
                FennoRaTransactionName.For(TransactionOp.Create, "Model Text Geometry",
                    command.SourceName));
            group.Start();

            ModelTextType? type = ConfigureModelTextType(familyDoc, command);
            if (type is null)
            {
                _log.Warning("forward apply: template '{Template}' has no ModelTextType; skipping {Name}",
                    template, command.SourceName);
                return null;
            }

            // Vertical text is drawn in the family's XZ plane and gets its yaw later at placement.
            // Any other basis is baked into the family through the command's Right and Up vectors.
            Plane sketchPlane = command.Basis.IsVerticalUp
                ? Plane.CreateByOriginAndBasis(XYZ.Zero, XYZ.BasisX, XYZ.BasisZ)
                : Plane.CreateByOriginAndBasis(XYZ.Zero, ToXyz(command.Basis.Right), ToXyz(command.Basis.Up));
            SketchPlane planeElement = SketchPlane.Create(familyDoc, sketchPlane);

            // Any alignment other than Left or Right falls back to Center.
            HorizontalAlign alignment = command.HorizontalAlign switch
            {
                ModelTextHorizontalAlign.Left => HorizontalAlign.Left,
                ModelTextHorizontalAlign.Right => HorizontalAlign.Right,
                _ => HorizontalAlign.Center
            };
            double depthFeet = RevitLengthUnits.ToFeet(command.DepthMeters);
            ModelText modelText = familyDoc.FamilyCreate.NewModelText(
                command.Text, type, planeElement, XYZ.Zero, alignment, depthFeet);
            modelText.Depth = depthFeet;

            ApplyMaterial(familyDoc, modelText, command);

            TransactionStatus status = group.Commit();
            if (status != TransactionStatus.Committed)
            {
                _log.Warning("forward apply: model text family geometry not committed for {Name} (status={Status})",
                    command.SourceName, status);
                return null;
            }

            // KeepExistingFamily.Instance is passed as the load options for loading into the
            // project document.
            Family loaded = familyDoc.LoadFamily(doc, KeepExistingFamily.Instance);
            RevitCreatorSupport.InvalidateFamilySymbols();
            return loaded;
        }
        finally
        {
            RevitDocumentWriteGuard.CloseAuthoredFamilyDocument(familyDoc);
        }
    }

    /// <summary>
    /// Model Text reads size and typeface from the element type, so every authored run gets its own
    /// duplicated type.
    /// </summary>
    private static ModelTextType? ConfigureModelTextType(Document familyDoc, CreateModelTextCommand command)
    {
        // The first ModelTextType found in the template document is used as the base for the
        // duplicate.
        ModelTextType? template = new FilteredElementCollector(familyDoc)
            .OfClass(typeof(ModelTextType))
            .Cast<ModelTextType>()
            .FirstOrDefault();
        if (template is null) return null;

        // The duplicate can always take the fixed name because each call opens a fresh template
        // document. If the duplicate is not a ModelTextType, the template's own type is edited
        // instead.
        ModelTextType type = template.Duplicate("FennoRa_Text") as ModelTextType ?? template;
        // The generic text parameters are tried first and the model-text ones second. Whichever
        // parameter is missing is skipped without error.
        Parameter? size = type.get_Parameter(BuiltInParameter.TEXT_SIZE)
            ?? type.get_Parameter(BuiltInParameter.MODEL_TEXT_SIZE);
        size?.Set(RevitLengthUnits.ToFeet(command.TextSizeMeters));

        Parameter? font = type.get_Parameter(BuiltInParameter.TEXT_FONT)
            ?? type.get_Parameter(BuiltInParameter.MODEL_TEXT_FONT);
        font?.Set(command.FontName);
        return type;
    }

    /// <summary>
    /// Reuses the family material of the requested name or creates it, then applies the command's
    /// shading color and transparency and assigns it to the text body.
    /// </summary>
    private static void ApplyMaterial(Document familyDoc, ModelText modelText, CreateModelTextCommand command)
    {
        // With neither a material name nor an appearance, the text keeps the template's default
        // material.
        if (command.MaterialName.IsEmpty && command.MaterialAppearance is null) return;

        string name = command.MaterialName.IsEmpty ? "FennoRa ModelText" : command.MaterialName.Value;
        // An existing material is matched by name case-insensitively, so a name differing only in
        // case is reused rather than duplicated.
        Material? material = new FilteredElementCollector(familyDoc)
            .OfClass(typeof(Material))
            .Cast<Material>()
            .FirstOrDefault(existing => string.Equals(existing.Name, name, StringComparison.OrdinalIgnoreCase));
        if (material is null)
        {
            ElementId created = Material.Create(familyDoc, name);
            material = familyDoc.GetElement(created) as Material;
        }
        // If the created id does not resolve to a Material, the text is left without an assigned
        // material.
        if (material is null) return;

        MaterialColor? appearanceColor = command.MaterialAppearance?.ShadingColor;
        // Color and transparency are set only when the appearance supplies them. Otherwise the
        // material's current values stay.
        if (appearanceColor is { } color)
        {
            material.Color = new Color(color.Red, color.Green, color.Blue);
        }
        int? appearanceTransparency = command.MaterialAppearance?.Transparency;
        if (appearanceTransparency is { } transparency)
        {
            material.Transparency = transparency;
        }

        // The material is assigned through the element's material parameter, and nothing happens
        // if that parameter is absent.
        modelText.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM)?.Set(material.Id);
    }

    /// <summary>
    /// If the rename is rejected, the family keeps its loaded name. A later FindLoadedFamily by the
    /// authored name will then miss it and author another family.
    /// </summary>
    private static void TryRenameFamily(Family family, string familyName)
    {
        try { family.Name = familyName; }
        catch (Autodesk.Revit.Exceptions.ArgumentException) { }
    }

    /// <summary>
    /// Matching is ordinal and case-sensitive, and the first family with that exact name is
    /// returned.
    /// </summary>
    private static Family? FindLoadedFamily(Document doc, string name) =>
        new FilteredElementCollector(doc)
            .OfClass(typeof(Family))
            .Cast<Family>()
            .FirstOrDefault(family => string.Equals(family.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// Candidate paths derived from the application's FamilyTemplatePath are checked first. After
    /// that, each subfolder of the per-version Family Templates directory under common application
    /// data is scanned, trying the file names in order within each subfolder. The result is null
    /// when the root directory is missing or nothing matches.
    /// </summary>
    private static string? ResolveTemplate(Autodesk.Revit.ApplicationServices.Application app)
    {
        string? hinted = FamilyTemplateProbe.CandidatePaths(app.FamilyTemplatePath, TemplateFileNames)
            .FirstOrDefault(File.Exists);
        if (hinted is not null) return hinted;

        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Autodesk", $"RVT {app.VersionNumber}", "Family Templates");
        if (!Directory.Exists(root)) return null;
        foreach (string subdirectory in Directory.GetDirectories(root))
        {
            foreach (string fileName in TemplateFileNames)
            {
                string candidate = Path.Combine(subdirectory, fileName);
                if (File.Exists(candidate)) return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Components are copied without unit conversion because these are basis directions, not
    /// lengths.
    /// </summary>
    private static XYZ ToXyz(PointXYZ p) => new(p.X, p.Y, p.Z);
}
