/*
 * Builds duct and pipe runs with the MEP curve creator inside a ForwardOperation and reads their
 * geometry, sizes and system back in feet. Setup returns the creator, its findings sink and the
 * document together. Every run is a straight line at 2.5 m height from x 0 to x 6 m at the given
 * y. The second test asks for an oval duct and expects no element and one family_type finding.
 */
using Autodesk.Revit.DB;
using Line = Autodesk.Revit.DB.Line;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using RevitAddin.Tests.Forward;
using Serilog;
using Xunit;

namespace RevitAddin.Tests.ForwardSystems;

/// <summary>Duct and pipe runs applied to a document and read back.</summary>
public sealed class MepTests
{
    /// <summary>
    /// Only the sizes the shape uses are filled by the callers: a diameter for the round pipe, and
    /// width and height for the rectangular and oval ducts.
    /// </summary>
    private static CreateMepCurveCommand Run(string name, MepCurveKind kind, ConnectorShape shape, double y,
        double? diameter = null, double? width = null, double? height = null, MepRunSystem? system = null) =>
        new(name, kind, new PointXYZ(0, y, 2.5), new PointXYZ(6, y, 2.5), 0, default, shape, diameter, width, height, System: system);

    private static (RevitMepCurveCreator Creator, ListInapplicableIntentSink Findings, Document Document) Setup()
    {
        Document document = SystemsDocument.NewProject();
        var findings = new ListInapplicableIntentSink();
        var creator = new RevitMepCurveCreator(Log.Logger, findings);
        creator.SetActiveDocument(document);
        return (creator, findings, document);
    }

    /// <summary>
    /// The three delegates are fixed, one null and two trues, so each result depends only on the
    /// command.
    /// </summary>
    private static long? Create(RevitMepCurveCreator creator, CreateMepCurveCommand command) =>
        creator.Create(command, _ => null, _ => true, _ => true);

    [Fact]
    public void A_duct_run_and_a_pipe_run_are_built_with_their_ends_sizes_and_systems()
    {
        var (creator, _, document) = Setup();
        using var operation = new ForwardOperation(document);

        // The rectangular duct at y = 1 m is 0.4 by 0.3 m in the SA-1 supply-air system; the pipe
        // at y = 3 m is 0.05 m across with no system.
        long? ductId = Create(creator, Run("duct-1", MepCurveKind.Duct, ConnectorShape.Rectangular, 1, width: 0.4, height: 0.3,
            system: new MepRunSystem("SA-1", MepSystemClassification.SupplyAir, "Supply Air")));
        long? pipeId = Create(creator, Run("pipe-1", MepCurveKind.Pipe, ConnectorShape.Round, 3, diameter: 0.05));

        Assert.Equal(TransactionStatus.Committed, operation.Keep(document, [ductId!.Value, pipeId!.Value]));

        var duct = (Duct)document.GetElement(new ElementId(ductId!.Value));
        var line = (Line)((LocationCurve)duct.Location).Curve;
        Assert.Equal(1 * SystemsDocument.FeetPerMeter, line.GetEndPoint(0).Y, 6);
        Assert.Equal(6 * SystemsDocument.FeetPerMeter, line.GetEndPoint(1).X, 6);
        Assert.Equal(2.5 * SystemsDocument.FeetPerMeter, line.GetEndPoint(0).Z, 6);
        Assert.Equal(0.4 * SystemsDocument.FeetPerMeter, duct.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM)!.AsDouble(), 6);
        Assert.Equal(0.3 * SystemsDocument.FeetPerMeter, duct.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM)!.AsDouble(), 6);
        // The system name read back from the duct must be the one the command gave.
        Assert.Equal("SA-1", duct.MEPSystem!.Name);
        var pipe = (Pipe)document.GetElement(new ElementId(pipeId!.Value));
        Assert.Equal(0.05 * SystemsDocument.FeetPerMeter, pipe.Diameter, 6);
        Assert.Equal(3 * SystemsDocument.FeetPerMeter, ((LocationCurve)pipe.Location).Curve.GetEndPoint(1).Y, 6);
    }

    [Fact]
    public void A_run_whose_shape_has_no_type_in_the_document_is_reported_and_not_placed()
    {
        var (creator, findings, document) = Setup();
        using var operation = new ForwardOperation(document);

        // No duct type in this document has the oval shape, so the creator places nothing.
        long? id = Create(creator, Run("duct-oval", MepCurveKind.Duct, ConnectorShape.Oval, 1, width: 0.4, height: 0.3));

        Assert.Null(id);
        Assert.Empty(SystemsDocument.All<Duct>(document));
        // Drain returns what the sink holds; exactly one finding must be there, naming the duct
        // and its family_type field.
        InapplicableIntent finding = Assert.Single(findings.Drain().InapplicableIntents);
        Assert.Equal("duct-oval", finding.Element);
        Assert.Equal("family_type", finding.Field);
    }
}
