// Stand-in for the product UI library (UIComponents.Dialogs): the insert-from-URL dialog (a WPF window).
namespace UIComponents.Dialogs;

public class InsertUrlDialog : System.Windows.Window
{
    public InsertUrlDialogMode DialogMode { get; set; }
    public bool ShowInsertModeOriginToLastPlaced { get; set; }
    public InsertResultType InsertResult { get; set; } = null!;
}
