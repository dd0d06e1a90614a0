using Autodesk.Revit.Attributes;

namespace RevitAddin.Loader;

/// <summary>The class bound to the Feedback ribbon button.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class FeedbackButtonCommand() : RibbonButtonCommand(RibbonButton.Feedback);
