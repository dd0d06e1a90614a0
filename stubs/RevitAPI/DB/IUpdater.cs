// Stand-in for Revit's API (Autodesk.Revit.DB): a dynamic model updater, run inside a transaction's
// commit for the elements its triggers match.
namespace Autodesk.Revit.DB;

public interface IUpdater
{
    void Execute(UpdaterData data);
    UpdaterId GetUpdaterId();
    ChangePriority GetChangePriority();
    string GetUpdaterName();
    string GetAdditionalInformation();
}
