using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>Places model text from a create command in the active document.</summary>
public interface IModelTextCreator
{
    void SetActiveDocument(Document? document);

    /// <summary>The new element's id, or null when nothing was placed.</summary>
    long? CreateModelText(CreateModelTextCommand command);
}
