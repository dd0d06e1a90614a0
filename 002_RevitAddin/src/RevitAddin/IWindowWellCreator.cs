using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>Builds a window well from a create command in the active document.</summary>
public interface IWindowWellCreator
{
    void SetActiveDocument(Document? document);

    /// <summary>The new element's id, or null when nothing was built.</summary>
    long? CreateWindowWell(CreateWindowWellCommand command);
}
