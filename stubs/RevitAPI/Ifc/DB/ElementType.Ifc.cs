// Stand-in for Revit's API (Autodesk.Revit.DB): a type's preview image, as Revit draws it for the type browser.
using System.Drawing;

namespace Autodesk.Revit.DB;

public partial class ElementType
{
    /// <summary>A preview of the requested size: the stand-in draws no geometry, so the image is blank (white).</summary>
    public Bitmap? GetPreviewImage(Size size)
    {
        if (size.Width <= 0 || size.Height <= 0)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The preview size must be positive.");
        var bitmap = new Bitmap(size.Width, size.Height);
        using (var graphics = Graphics.FromImage(bitmap))
            graphics.Clear(System.Drawing.Color.White);
        return bitmap;
    }
}
