// Stand-in for Revit's API (Autodesk.Revit.DB): the edit mode in which a stair is made:
// transactions inside it are kept or undone together when it commits or is cancelled.
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB;

public partial class StairsEditScope : EditScope
{
    public StairsEditScope(Document document, string transactionName) : base(document, transactionName) { }

    /// <summary>Starts the scope with a new stair between the two levels and returns its id.</summary>
    public ElementId Start(ElementId baseLevelId, ElementId topLevelId)
    {
        BeginScope();
        using var transaction = new Transaction(Document, Name);
        transaction.Start();
        Stairs stairs = Stairs.Make(Document, baseLevelId, topLevelId);
        transaction.Commit();
        return stairs.Id;
    }

    /// <summary>Starts the scope to edit an existing stair.</summary>
    public ElementId Start(ElementId stairsId)
    {
        if (Document.GetElement(stairsId) is not Stairs) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a stair.");
        BeginScope();
        return stairsId;
    }
}
