using Autodesk.Revit.Attributes;

namespace RevitAddin.Loader;

/// <summary>The class bound to the Disconnect ribbon button.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class DisconnectButtonCommand() : RibbonButtonCommand(RibbonButton.Disconnect);
