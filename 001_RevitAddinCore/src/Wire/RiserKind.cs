/*
 * Riser kinds Closed, Open and Undercut; JSON via RiserKindJsonConverter, with Closed as the
 * default.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(RiserKindJsonConverter))]
public enum RiserKind {
    Closed,
    Open,
    Undercut,
}
