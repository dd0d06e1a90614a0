// Stand-in for Revit's API (Autodesk.Revit.ApplicationServices): the shared parameter file and the creation methods of the application.
using System.IO;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices;

public partial class Application
{
    private Autodesk.Revit.Creation.Application? _create;

    public Autodesk.Revit.Creation.Application Create => _create ??= new Autodesk.Revit.Creation.Application();

    public string SharedParametersFilename { get; set; } = string.Empty;

    /// <summary>The file SharedParametersFilename names; null when it is not set or does not exist.</summary>
    public DefinitionFile? OpenSharedParameterFile()
        => string.IsNullOrEmpty(SharedParametersFilename) || !File.Exists(SharedParametersFilename) ? null : new DefinitionFile(SharedParametersFilename);

    public string FamilyTemplatePath { get; set; } = Path.Combine(Path.GetTempPath(), "RevitStandIn", "Family Templates");
}
