// Stand-in for Revit's API (Autodesk.Revit.UI): what a ribbon button is created from, with its images.
using System.Windows.Media;

namespace Autodesk.Revit.UI;

public abstract partial class ButtonData : RibbonItemData
{
    protected ButtonData(string name, string text) : base(name) => Text = text;

    public ImageSource? Image { get; set; }

    public ImageSource? LargeImage { get; set; }
}
