/*
 * Floor structural role on the wire; Floor is zero, so unset values read as Floor.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(FloorInstanceStructuralRoleJsonConverter))]
public enum FloorInstanceStructuralRole
{
    Floor,
    SlabOnGrade,
}
