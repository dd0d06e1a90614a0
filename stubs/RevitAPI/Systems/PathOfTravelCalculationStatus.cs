// Stand-in for Revit's API (Autodesk.Revit.DB.Analysis): the outcome of laying out a path of travel.
namespace Autodesk.Revit.DB.Analysis;

public enum PathOfTravelCalculationStatus
{
    Success = 0,
    InvalidStartPoint = 1,
    InvalidEndPoint = 2,
    PathNotFound = 3,
    StartAndEndTooClose = 4,
}
