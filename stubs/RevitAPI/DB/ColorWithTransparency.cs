// Stand-in for Revit's API (Autodesk.Revit.DB): a colour with transparency (0 opaque to 255 clear).
namespace Autodesk.Revit.DB;

public partial class ColorWithTransparency
{
    public ColorWithTransparency() { }

    public ColorWithTransparency(uint red, uint green, uint blue, uint transparency)
    {
        if (red > 255 || green > 255 || blue > 255 || transparency > 255)
            throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(red), "Colour components are 0 to 255.");
        Red = red;
        Green = green;
        Blue = blue;
        Transparency = transparency;
    }

    public uint Red { get; private set; }
    public uint Green { get; private set; }
    public uint Blue { get; private set; }
    public uint Transparency { get; private set; }
    public uint GetRed() => Red;
    public uint GetGreen() => Green;
    public uint GetBlue() => Blue;
    public uint GetTransparency() => Transparency;
    public void SetTransparency(uint transparency) => Transparency = transparency;
    public Color GetColor() => new((byte)Red, (byte)Green, (byte)Blue);
}
