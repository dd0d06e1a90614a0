/*
 * Checks that the add-in variant follows from the id registered in the shipped .addin manifests,
 * and that a requested variant contradicting that id, or an id no manifest registers, throws.
 */
using System.Xml.Linq;
using RevitAddin.Core;
using Xunit;

namespace RevitAddin.Tests;

public class AddinRuntimeTests
{
    /// <summary>
    /// Reads the AddInId of the first AddIn element from a manifest copied beside the test
    /// assembly.
    /// </summary>
    static Guid RegisteredId(string file) => Guid.Parse(XDocument.Load(Path.Combine(
        AppContext.BaseDirectory, file)).Root!.Element("AddIn")!.Element("AddInId")!.Value);

    [Fact]
    public void The_registered_id_decides_the_variant_and_a_conflicting_request_is_refused()
    {
        var development = RegisteredId("FennoRa.Development.addin");
        Assert.Equal(AddinRuntime.Variant.Development, AddinRuntime.Resolve(development, null));
        Assert.Equal(AddinRuntime.Variant.Production, AddinRuntime.Resolve(RegisteredId("FennoRa.Production.addin"), " "));
        Assert.Throws<InvalidOperationException>(() => AddinRuntime.Resolve(development, "prod"));
        Assert.Throws<InvalidOperationException>(() => AddinRuntime.Resolve(Guid.NewGuid(), null));
    }
}
