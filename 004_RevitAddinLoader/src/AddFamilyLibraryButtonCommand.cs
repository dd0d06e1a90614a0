using Autodesk.Revit.Attributes;

namespace RevitAddin.Loader;

/// <summary>The class bound to the AddFamilyLibrary ribbon button.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class AddFamilyLibraryButtonCommand() : RibbonButtonCommand(RibbonButton.AddFamilyLibrary);
