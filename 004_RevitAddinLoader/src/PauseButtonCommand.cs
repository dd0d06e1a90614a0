using Autodesk.Revit.Attributes;

namespace RevitAddin.Loader;

/// <summary>The class bound to the Pause ribbon button.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class PauseButtonCommand() : RibbonButtonCommand(RibbonButton.Pause);
