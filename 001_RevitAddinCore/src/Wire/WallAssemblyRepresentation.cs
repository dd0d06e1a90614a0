/*
 * Wall assembly representations via converter; Unresolved is 3, so unset values read as Compound.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(WallAssemblyRepresentationJsonConverter))]
public enum WallAssemblyRepresentation {
    Compound,
    Separate,
    Independent,
    Unresolved,
}
