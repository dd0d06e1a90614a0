// Stand-in for the product UI library (UIComponents.Dialogs): the state of the insert point cloud dialog.
namespace UIComponents.Dialogs;

public class InsertDialogModel
{
    public bool EnableInsertModeOriginToLastPlaced { get; set; }
    public List<InsertResultType> Result { get; } = new();
}
