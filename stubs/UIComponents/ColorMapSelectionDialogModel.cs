// Stand-in for the product UI library (UIComponents): the colour map being edited in the selection dialog.
using System.ComponentModel;

namespace UIComponents;

public class ColorMapSelectionDialogModel : INotifyPropertyChanged
{
    private ColorMapModel _model;

    public ColorMapSelectionDialogModel(ColorMapModel? model, ColorMapUnits units)
    {
        _model = model?.ConvertUnits(units) ?? new ColorMapModel { Units = units };
    }

    public ColorMapModel Edited
    {
        get => _model;
        set { _model = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Edited))); }
    }

    public ColorMapModel ToColorMapModel() => _model.ConvertUnits(_model.Units);

    public event PropertyChangedEventHandler? PropertyChanged;
}
