/*
 * Captures five export switches of the document's in-session parameter template on construction
 * and forces a fixed set of them. Element parameters and common property sets are turned on, and
 * material parameters, schedules and base quantities are turned off. Dispose writes the captured
 * values back, so the scope should wrap a single export.
 */
using Autodesk.Revit.DB;

namespace RevitAddin;

/// <summary>Pins IFCParameterTemplate switches for one export, then restores them.</summary>
[NewerRevitApi]
internal sealed class RevitIfcParameterTemplateScope : IDisposable
{
    private readonly IFCParameterTemplate _template;
    private readonly (bool Element, bool Common, bool Material, bool Schedules, bool Quantities) _previous;

    private RevitIfcParameterTemplateScope(IFCParameterTemplate template)
    {
        _template = template;
        // The old values must be read before Set overwrites them, or Dispose would restore the
        // forced ones.
        _previous = (template.ExportRevitElementParameters, template.ExportIFCCommonPropertySets,
            template.ExportRevitMaterialParameters, template.ExportRevitSchedules, template.ExportIFCBaseQuantities);
        Set(true, true, false, false, false);
    }

    public static RevitIfcParameterTemplateScope Apply(Document document)
        => new(IFCParameterTemplate.GetOrCreateInSessionTemplate(document));

    /// <summary>
    /// Restores all five switches exactly as captured, including any that already matched the
    /// forced values.
    /// </summary>
    public void Dispose()
        => Set(_previous.Element, _previous.Common, _previous.Material, _previous.Schedules, _previous.Quantities);

    private void Set(bool element, bool common, bool material, bool schedules, bool quantities)
    {
        _template.ExportRevitElementParameters = element;
        _template.ExportIFCCommonPropertySets = common;
        _template.ExportRevitMaterialParameters = material;
        _template.ExportRevitSchedules = schedules;
        _template.ExportIFCBaseQuantities = quantities;
    }
}
