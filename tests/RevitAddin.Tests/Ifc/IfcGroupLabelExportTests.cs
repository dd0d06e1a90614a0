using System.IO;
using Autodesk.Revit.DB;
using RevitAddin.Tests.Forward;
using Serilog;
using Xunit;

namespace RevitAddin.Tests.Ifc;

/// <summary>
/// The export pipeline binds an owned element's model-group label to the one product that carries
/// its GlobalId; a label whose GlobalId several elements share is reported as carried by several
/// products, not as a product of another class.
/// </summary>
public sealed class IfcGroupLabelExportTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "ifc-labels-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void A_label_one_product_carries_is_no_failure_and_a_shared_GlobalId_reads_as_several_products()
    {
        var document = IfcDocuments.Project();
        var labelled = IfcDocuments.Wall(document, 0, 20);
        var twin1 = IfcDocuments.Wall(document, 10, 20);
        var twin2 = IfcDocuments.Wall(document, 20, 20);
        using (var binding = new ForwardOperation(document))
        {
            new RevitIfcPsetParameters(document, Log.Logger).EnsureBound();
            binding.Keep(document, []);
        }
        IfcDocuments.InTransaction(document, () =>
        {
            foreach (var wall in new[] { labelled, twin1, twin2 })
                Assert.True(RevitModelGroupLabel.Write(wall, "Unit A"));
            foreach (var wall in new[] { twin1, twin2 })
                wall.get_Parameter(BuiltInParameter.IFC_GUID)!.Set("0SharedGlobalIdOfTwins");
            return 0;
        });

        RevitIfcExportPipeline.ExportWithFennoRaPsets(document, _folder, Log.Logger, out _, out var failures, _ => true);

        // The labelled wall's one product is no miss; the twins' shared GlobalId is several products.
        var failure = Assert.Single(failures, failure => failure.Description.Contains("group label"));
        Assert.Equal("2 elements Lanlafen AI created lack their group label in the IFC: several carry the identity of 2.", failure.Description);
    }
}
