using Autodesk.Revit.Attributes;

namespace RevitAddin.Loader;

/// <summary>The class bound to the DeleteViews ribbon button.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class DeleteViewsButtonCommand() : RibbonButtonCommand(RibbonButton.DeleteViews);
