using Autodesk.Revit.Attributes;

namespace RevitAddin.Loader;

/// <summary>The class bound to the ProductTour ribbon button.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class ProductTourButtonCommand() : RibbonButtonCommand(RibbonButton.ProductTour);
