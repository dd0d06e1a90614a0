using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace RevitAddin.Tests.GarriVik;

/// <summary>GarriVik's tests share static registries (engines, services, the PointStreamApp instance): one at a time.</summary>
[CollectionDefinition(nameof(GarriVikCollection), DisableParallelization = true)]
public class GarriVikCollection;

/// <summary>A host session's document and a point file (metres, "x y z r g b") for the tests.</summary>
internal static class GarriVikFixture
{
    public static (UIApplication UiApp, Document Doc) NewProject(UnitSystem units = UnitSystem.Metric)
    {
        var app = new Application();
        var doc = app.NewProjectDocument(units);
        doc.DisplayUnitSystem = units;
        var uiApp = new UIApplication(app);
        uiApp.ActivateDocument(doc);
        return (uiApp, doc);
    }

    public static string WritePointFile(params (double X, double Y, double Z)[] points)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("garrivik-").FullName, "scan.txt");
        File.WriteAllLines(path, points.Select(p => FormattableString.Invariant($"{p.X} {p.Y} {p.Z} 200 100 50")));
        return path;
    }

    public static T InTransaction<T>(Document doc, string name, Func<T> action)
    {
        using var t = new Transaction(doc, name);
        t.Start();
        var result = action();
        t.Commit();
        return result;
    }
}
