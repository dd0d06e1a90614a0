// Stand-in for Revit's API (Autodesk.Revit.DB.Electrical): how a branch panel schedule lays out its circuits.
namespace Autodesk.Revit.DB.Electrical;

public enum PanelConfiguration
{
    OneColumn = 0,
    TwoColumnsCircuitsAcross = 1,
    TwoColumnsCircuitsDown = 2,
}
