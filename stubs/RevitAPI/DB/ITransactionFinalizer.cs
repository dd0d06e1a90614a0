// Stand-in for Revit's API (Autodesk.Revit.DB): told when a transaction has been committed or rolled back.
namespace Autodesk.Revit.DB;

public interface ITransactionFinalizer
{
    void OnCommitted(Document document, string strTransactionName);
    void OnRolledBack(Document document, string strTransactionName);
}
