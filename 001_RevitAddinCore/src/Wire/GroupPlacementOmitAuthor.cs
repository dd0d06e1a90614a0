/*
 * Author values for a group placement omit, serialized by their converter; Author is zero.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(GroupPlacementOmitAuthorJsonConverter))]
public enum GroupPlacementOmitAuthor
{
    Author,
    Agent,
    Revit,
}
