/*
 * This enum's JSON form comes from its named converter; Unmeasured is member zero.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(BeamInstanceSourceStructuralBodyJsonConverter))]
public enum BeamInstanceSourceStructuralBody
{
    Unmeasured,
    Mesh,
    Section,
}
