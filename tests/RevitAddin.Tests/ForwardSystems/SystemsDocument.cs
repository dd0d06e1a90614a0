using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace RevitAddin.Tests.ForwardSystems;

/// <summary>A new metric project on the Revit stand-in, with what the system creators find loaded in a project.</summary>
internal static class SystemsDocument
{
    internal const double FeetPerMeter = 1 / 0.3048;

    internal static Document NewProject() => new Application().NewProjectDocument(UnitSystem.Metric);

    internal static T Only<T>(Document document) where T : Element =>
        new FilteredElementCollector(document).OfClass(typeof(T)).Cast<T>().Single();

    internal static T Only<T>(Document document, string name) where T : Element =>
        new FilteredElementCollector(document).OfClass(typeof(T)).Cast<T>().Single(element => element.Name == name);

    /// <summary>The ids of every element the document holds, to tell what an operation added.</summary>
    internal static IReadOnlySet<long> Ids(Document document) =>
        All<Element>(document).Select(element => element.Id.Value).ToHashSet();

    internal static IReadOnlyList<T> All<T>(Document document) where T : Element =>
        new FilteredElementCollector(document).OfClass(typeof(T)).Cast<T>().ToList();
}
