// Stand-in for the product UI library (UIComponents): the dialog that creates or edits a colour map (WPF).
namespace UIComponents;

public class ColorMapSelectionDialog : System.Windows.Window
{
    public ColorMapSelectionDialog(ColorMapModel? model, ColorMapUnits units, bool experimentalFeatures)
    {
        ViewModel = new ColorMapSelectionDialogModel(model, units);
        ExperimentalFeatures = experimentalFeatures;
    }

    public bool ExperimentalFeatures { get; }
    public ColorMapSelectionDialogModel ViewModel { get; }
    public ColorMapModel Model => ViewModel.ToColorMapModel();
}
