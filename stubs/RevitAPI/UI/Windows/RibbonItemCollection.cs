// Stand-in for Revit's AdWindows (Autodesk.Windows): an ordered list of ribbon items.
using System.Collections.ObjectModel;

namespace Autodesk.Windows;

public partial class RibbonItemCollection : Collection<RibbonItem>
{
}
