using System.Text.Json;
using Autodesk.Revit.DB;

namespace RevitAddin;

/// <summary>A phase's definition as cold recovery compares it.</summary>
internal static class RevitPhaseState
{
    /// <summary>
    /// The phase's name, its place in the document's phase order and its authored parameters, so a
    /// renamed, reordered or re-described phase reads differently.
    /// </summary>
    internal static string ReadDefinition(Phase phase) => JsonSerializer.Serialize(new
    {
        phase.Name,
        sequence = phase.Document.Phases.Cast<Phase>().Select(each => each.Id).ToList().IndexOf(phase.Id),
        parameters = phase.Parameters.Cast<Parameter>().OrderBy(parameter => parameter.Id.Value)
            .Where(RevitNativePreservation.HoldsAuthoredState)
            .Select(parameter => RevitNativePreservation.ParameterState(parameter)).ToArray(),
    });
}
