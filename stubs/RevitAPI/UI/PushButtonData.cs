// Stand-in for Revit's API (Autodesk.Revit.UI): a push button bound to an IExternalCommand class by assembly path and full name.
namespace Autodesk.Revit.UI;

public partial class PushButtonData : ButtonData
{
    public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
    {
        ArgumentException.ThrowIfNullOrEmpty(assemblyName);
        ArgumentException.ThrowIfNullOrEmpty(className);
        AssemblyName = assemblyName;
        ClassName = className;
    }

    public string AssemblyName { get; set; }

    public string ClassName { get; set; }

    public string? AvailabilityClassName { get; set; }
}
