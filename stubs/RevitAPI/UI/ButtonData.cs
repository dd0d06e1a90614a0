// Stand-in for Revit's API (Autodesk.Revit.UI): what a ribbon button is created from, with its images.
using System.Windows.Media;

namespace Autodesk.Revit.UI;

public abstract partial class ButtonData : RibbonItemData
{
    protected ButtonData(string name, string text) : base(name) => Text = text;

    private ImageSource? _image;
    private ImageSource? _largeImage;

    public ImageSource? Image
    {
        get => _image;
        set { _image = value; HasImages = true; }
    }

    public ImageSource? LargeImage
    {
        get => _largeImage;
        set { _largeImage = value; HasImages = true; }
    }

    /// <summary>Whether images were set (read without touching the WPF image types).</summary>
    internal bool HasImages { get; private set; }
}
