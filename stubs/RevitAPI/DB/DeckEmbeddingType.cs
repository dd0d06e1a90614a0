// Stand-in for Revit's API (Autodesk.Revit.DB): how a structural deck sits in its layer.
namespace Autodesk.Revit.DB;

public enum DeckEmbeddingType
{
    Bound = 0,
    Standalone = 1,
}
