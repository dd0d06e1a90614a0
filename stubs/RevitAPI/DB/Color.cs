// Stand-in for Revit's API (Autodesk.Revit.DB): an RGB color.
namespace Autodesk.Revit.DB;

public partial class Color : IStoredValue
{
    public Color(byte red, byte green, byte blue)
    {
        Red = red;
        Green = green;
        Blue = blue;
        IsValid = true;
    }

    private Color() { }

    public static Color InvalidColorValue => new();

    /// <summary>
    /// Reads 0 on an invalid colour here; Revit throws.
    /// </summary>
    public byte Red { get; }
    public byte Green { get; }
    public byte Blue { get; }
    public bool IsValid { get; }
    public bool IsValidObject => true;

    void IStoredValue.WriteStored(System.Text.Json.Utf8JsonWriter writer)
    {
        writer.WriteStartArray();
        if (IsValid)
        {
            writer.WriteNumberValue(Red);
            writer.WriteNumberValue(Green);
            writer.WriteNumberValue(Blue);
        }
        writer.WriteEndArray();
    }

    internal static object ReadStored(System.Text.Json.JsonElement json)
        => json.GetArrayLength() == 3 ? new Color(json[0].GetByte(), json[1].GetByte(), json[2].GetByte()) : new Color();
}
