using Autodesk.Revit.Attributes;

namespace RevitAddin.Loader;

/// <summary>The class bound to the Terminate ribbon button.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class TerminateButtonCommand() : RibbonButtonCommand(RibbonButton.Terminate);
