using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Authors the 2D outline of a mullion as a profile family drawn from the mullion profile template.
/// </summary>
internal static class RevitMullionProfileFamily
{
    /// <summary>
    /// The already-loaded profile family of the given name.
    /// </summary>
    internal static Family? Loaded(Document doc, string name) => new FilteredElementCollector(doc)
        .OfClass(typeof(Family))
        .Cast<Family>()
        .FirstOrDefault(family => family.Name == name);

    /// <summary>
    /// Draws the authored loop into a fresh copy of the mullion template; returns its path for
    /// LoadFamily, or a diagnosis. The loop is closed here.
    /// </summary>
    internal static (string Path, string? Failure) Stage(
        Autodesk.Revit.ApplicationServices.Application application, string name,
        IReadOnlyList<PointXY> loop)
    {
        // The path is null whenever a failure text is returned.
        string? template = TemplatePath(application);
        if (template is null)
            return (null!,
                "no 'Metric Profile-Mullion.rft' family template is installed under Revit " +
                $"{application.VersionNumber}'s Family Templates");

        Document doc = RevitDocumentWriteGuard.OpenAuthoredFamilyDocument(application, template);
        try
        {
            // First throws when the template has no non-template plan view; that exception is not
            // caught below.
            var view = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .First(plan => !plan.IsTemplate);
            using Transaction tx = RevitDocumentWriteGuard.NewAuthoredFamilyTransaction(doc,
                FennoRaTransactionName.For(TransactionOp.Create, "Mullion Profile", name));
            tx.Start();
            // The same mirror is applied again in ReadLoop, so a read-back loop comes out in the
            // authored convention.
            IReadOnlyList<PointXY> on = MullionTypeSpecs.MirrorAcrossWallPlane(loop);
            // The modulo closes the loop: four points give four lines, the last running from point
            // 3 back to point 0.
            for (int i = 0; i < on.Count; i++)
                doc.FamilyCreate.NewDetailCurve(view, Line.CreateBound(
                    Feet(on[i]), Feet(on[(i + 1) % on.Count])));
            TransactionStatus outcome = tx.Commit();
            if (outcome != TransactionStatus.Committed)
                return (null!, RevitCreatorSupport.DescribeRollback(tx, outcome));

            // Staged by profile name in one temp folder; restaging the same name overwrites the
            // earlier file.
            string staged = Path.Combine(
                Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "FennoRa-mullion-profiles")).FullName,
                name + ".rfa");
            doc.SaveAs(staged, new SaveAsOptions { OverwriteExistingFile = true });
            return (staged, null);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            return (null!, "Revit refused to draw the profile family: " + ex.Message);
        }
        finally
        {
            RevitDocumentWriteGuard.CloseAuthoredFamilyDocument(doc);
        }
    }

    /// <summary>
    /// LoadFamily at doc top level, discarding the copy. Loading a family already present by name
    /// keeps the existing one.
    /// </summary>
    internal static FamilySymbol? Load(Document doc, string path)
    {
        try
        {
            // A false result or a null family yields null, and the staged file is still deleted.
            bool loaded = doc.LoadFamily(path, KeepExistingFamily.Instance, out Family family);
            return loaded && family is not null ? SymbolOf(doc, family) : null;
        }
        finally
        {
            // The staged file is removed on every outcome, so a staged path can be loaded only
            // once.
            File.Delete(path);
            RevitCreatorSupport.InvalidateFamilySymbols();
        }
    }

    internal static FamilySymbol? SymbolOf(Document doc, Family family)
    {
        FamilySymbol? symbol = family.GetFamilySymbolIds().Select(doc.GetElement).OfType<FamilySymbol>().FirstOrDefault();
        return symbol is null ? null : Activated(symbol);
    }

    /// <summary>
    /// Reads a loaded profile family's curve chain back in the same convention the authored loop used,
    /// by opening the family for editing. Null when the family holds something that is not a plain
    /// line or the curves do not form a loop.
    /// </summary>
    internal static IReadOnlyList<PointXY>? ReadLoop(Document doc, Family family)
    {
        // EditFamily opens a separate family document; it is always closed without saving.
        Document edit = doc.EditFamily(family);
        try
        {
            CurveElement[] curves = new FilteredElementCollector(edit).OfClass(typeof(CurveElement)).Cast<CurveElement>().ToArray();
            if (!curves.All(curve => curve.GeometryCurve is Line)) return null; // an arc inside the family is not a profile loop
            return CurtainFramingReverse.Loop(curves.Select(curve =>
                (Meters(curve.GeometryCurve.GetEndPoint(0)), Meters(curve.GeometryCurve.GetEndPoint(1)))).ToArray())
                is { } roles
                ? MullionTypeSpecs.MirrorAcrossWallPlane(roles) : null;
        }
        finally { edit.Close(false); }
    }

    private static string? TemplatePath(Autodesk.Revit.ApplicationServices.Application application)
    {
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Autodesk", $"RVT {application.VersionNumber}", "Family Templates");
        IEnumerable<string> installed = Directory.Exists(root)
            ? Directory.GetDirectories(root).SelectMany(folder => Directory.GetFiles(folder, "*.rft"))
            : [];
        // FamilyTemplatePath may be null; an empty hint means only the installed folders are
        // searched.
        string hint = application.FamilyTemplatePath ?? string.Empty;
        return MullionProfileTemplate.Choose(
            (Directory.Exists(hint) ? Directory.GetFiles(hint, "*.rft") : []).Concat(installed),
            hint);
    }

    private static FamilySymbol? Activated(FamilySymbol symbol)
    {
        if (!symbol.IsActive) symbol.Activate();
        return symbol;
    }

    /// <summary>
    /// Profiles are planar, so Z is always 0.
    /// </summary>
    private static XYZ Feet(PointXY point) => new(
        RevitLengthUnits.ToFeet(point.X), RevitLengthUnits.ToFeet(point.Y), 0);

    private static PointXY Meters(XYZ point) => new(RevitLengthUnits.ToMeters(point.X), RevitLengthUnits.ToMeters(point.Y));
}
