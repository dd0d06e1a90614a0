/*
 * Checks how an inserted point cloud and a headless insert request are handled. A cloud's path and
 * its local-to-reference transform are stored on its PointCloudType and read back. The engine is
 * registered only for that test and unregistered in `finally`. A headless insert request without
 * version "1.0" is answered with an error status and message as JSON rather than an exception.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;
using GarriVik;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RevitAddin.Tests.GarriVik;

/// <summary>G2 insert: where an inserted cloud is kept in the document; the headless insert request.</summary>
[Collection(nameof(GarriVikCollection))]
public class GarriVikInsertTests
{
    [Fact]
    public void An_inserted_clouds_path_and_reference_transform_are_kept_on_its_type_and_read_back()
    {
        var engine = new PointStreamEngine();
        // The engine must be registered under its identifier before a PointCloudType can be
        // created with it.
        PointCloudEngineRegistry.RegisterPointCloudEngine(PointStreamEngine.EngineIdentifier, engine, false);
        try
        {
            var (_, doc) = GarriVikFixture.NewProject();
            // A translation of (10, 20, 3) ft, compared on the way back with AlmostEqual.
            var trafo = Transform.CreateTranslation(new XYZ(10, 20, 3));
            var type = GarriVikFixture.InTransaction(doc, "insert", () =>
            {
                var t = PointCloudType.Create(doc, PointStreamEngine.EngineIdentifier, "Scan B");
                new PointCloudPathStorage().StorePointCloudData(t, new PointCloudData { PointCloudPath = "/data/scan-b.txt", LocalToReferenceTransform = trafo });
                return t;
            });

            var data = new PointCloudPathStorage().RetrievePointCloudData(type);

            Assert.Equal("/data/scan-b.txt", data.PointCloudPath);
            // No extra paths were stored, so the list reads back empty rather than null.
            Assert.Empty(data.AdditionalPointCloudPaths);
            Assert.True(data.LocalToReferenceTransform.AlmostEqual(trafo));
        }
        finally
        {
            // Unregistering in `finally` leaves the shared registry free for the next test to
            // register the same identifier.
            PointCloudEngineRegistry.UnregisterPointCloudEngine(PointStreamEngine.EngineIdentifier);
        }
    }

    [Fact]
    public void A_headless_insert_request_needs_version_1_0_and_answers_errors_as_json()
    {
        var headless = new InsertPointCloudHeadless();

        // One request leaves out the version and the other asks for "2.0". Both get an error
        // answer.
        var missing = JObject.Parse(headless.Invoke("{\"url\":\"http://127.0.0.1:1/scan.txt\"}"));
        var unsupported = JObject.Parse(headless.Invoke("{\"version\":\"2.0\",\"url\":\"http://127.0.0.1:1/scan.txt\"}"));

        Assert.Equal("Error", (string)missing["status"]!);
        Assert.Equal("Version is required in the input JSON.", (string)missing["message"]!);
        Assert.Equal("Error", (string)unsupported["status"]!);
        Assert.Equal("Unsupported API version: 2.0", (string)unsupported["message"]!);
    }
}
