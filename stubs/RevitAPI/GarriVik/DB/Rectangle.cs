// Stand-in for Revit's API (Autodesk.Revit.DB): a pixel rectangle.
namespace Autodesk.Revit.DB;

public partial class Rectangle
{
    public Rectangle(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }

    public int Left { get; set; }
    public int Top { get; set; }
    public int Right { get; set; }
    public int Bottom { get; set; }
}
