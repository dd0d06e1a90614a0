// Stand-in for Revit's API (Autodesk.Revit.DB): a document's print manager and display units.
namespace Autodesk.Revit.DB;

public partial class Document
{
    private PrintManager? _printManager;

    public PrintManager PrintManager => _printManager ??= new PrintManager();

    public UnitSystem DisplayUnitSystem { get; set; } = UnitSystem.Metric;
}

