using Autodesk.Revit.Attributes;

namespace RevitAddin.Loader;

/// <summary>The class bound to the Cowork ribbon button.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class CoworkButtonCommand() : RibbonButtonCommand(RibbonButton.Cowork);
