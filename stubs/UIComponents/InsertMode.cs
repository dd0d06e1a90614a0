// Stand-in for the product UI library (UIComponents): where an inserted point cloud's origin goes.
namespace UIComponents;

public enum InsertMode
{
    Project,
    Model,
    SharedCoordinates,
    LastPlaced,
}
