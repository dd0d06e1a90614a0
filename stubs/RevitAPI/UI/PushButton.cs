// Stand-in for Revit's API (Autodesk.Revit.UI): a ribbon push button; pressing it runs ClassName from AssemblyName.
using System.Windows.Media;

namespace Autodesk.Revit.UI;

public partial class PushButton : RibbonItem
{
    internal PushButton(PushButtonData data, global::Autodesk.Windows.RibbonButton native)
        : base(data, native, RibbonItemType.PushButton)
    {
        AssemblyName = data.AssemblyName;
        ClassName = data.ClassName;
        // Images are WPF (PresentationCore): only a button given images touches them.
        if (data.HasImages)
        {
            CopyImages(data, native);
        }
    }

    private static void CopyImages(ButtonData data, global::Autodesk.Windows.RibbonButton native)
    {
        native.Image = data.Image;
        native.LargeImage = data.LargeImage;
    }

    public string AssemblyName { get; set; }

    public string ClassName { get; set; }

    public ImageSource? Image
    {
        get => Native.Image;
        set => Native.Image = value;
    }

    public ImageSource? LargeImage
    {
        get => Native.LargeImage;
        set => Native.LargeImage = value;
    }
}
