using Autodesk.Revit.Attributes;

namespace RevitAddin.Loader;

/// <summary>The class bound to the About ribbon button.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class AboutButtonCommand() : RibbonButtonCommand(RibbonButton.About);
