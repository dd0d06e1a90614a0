// Stand-in for the product UI library (UIComponents.Dialogs): how the insert-from-URL dialog shows.
namespace UIComponents.Dialogs;

public enum InsertUrlDialogMode
{
    Normal,
    Headless,
}
