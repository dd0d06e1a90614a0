namespace RevitAddin.Core;

/// <summary>
/// One Project Information field the add-in reads and writes: its field name, the parameter that
/// carries it, and how the value is stored.
/// </summary>
/// <param name="Field">Revit's Project Information field name.</param>
/// <param name="Parameter">The name of the parameter that carries the field.</param>
/// <param name="Kind">How the value is stored and validated.</param>
/// <param name="Native">
/// Whether the parameter is one of Revit's own parameters rather than a shared parameter.
/// </param>
public sealed record ProjectCarrier(string Field, string Parameter, ProjectCarrierKind Kind, bool Native = false)
{
    /// <summary>
    /// Whether an unset value is written as the empty string. Angle and survey-frame carriers are
    /// never cleared.
    /// </summary>
    public bool ClearsWhenUnset =>
        Kind is not (ProjectCarrierKind.Angle or ProjectCarrierKind.SurveyFrame);

    /// <summary>
    /// Whether the carrier holds a surveyed frame: a survey-frame value other than the identity.
    /// An unset or identity value is no frame.
    /// </summary>
    internal bool HasEstablishedSurveyFrame(string? value) =>
        Kind == ProjectCarrierKind.SurveyFrame
        && value is not null
        && !SurveyFrameCarrier.IsIdentity(value);
}

/// <summary>One stored carrier value, the text to store.</summary>
public sealed record ProjectCarrierWrite(ProjectCarrier Carrier, string Text);

/// <summary>
/// What a Project Information sync must do for one project binding.
/// </summary>
/// <param name="Writes">The add-in's own field writes.</param>
/// <param name="Agreed">Values agreed with the project, written only where they differ.</param>
/// <param name="Absorb">Carriers whose existing values are left untouched.</param>
public sealed record ProjectInformationPlan(
    IReadOnlyList<ProjectCarrierWrite> Writes,
    IReadOnlyList<ProjectCarrierWrite> Agreed,
    IReadOnlyList<ProjectCarrier> Absorb)
{
    /// <summary>
    /// Whether applying this plan would change the document. Agreed slots already equal to their
    /// text are no-ops and are not counted.
    /// </summary>
    public bool ChangesDocument(IReadOnlyDictionary<string, string>? stamp) =>
        Writes.Count > 0
        || Agreed.Any(slot =>
            stamp?.GetValueOrDefault(slot.Carrier.Field) is not { } existing
            || !ProjectInformationCarriers.Same(slot.Carrier, existing, slot.Text));
}
