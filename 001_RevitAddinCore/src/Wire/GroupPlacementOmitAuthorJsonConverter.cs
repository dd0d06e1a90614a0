using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Maps each GroupPlacementOmitAuthor member to its snake_case wire text. Read and Write list the same names, so a
/// new member needs an arm in each.
/// </summary>
internal sealed class GroupPlacementOmitAuthorJsonConverter : JsonConverter<GroupPlacementOmitAuthor>
{
    public override GroupPlacementOmitAuthor Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        string value = WireJson.ReadString(ref reader, nameof(GroupPlacementOmitAuthor));
        // Matching is exact and case-sensitive; an unknown name throws instead of falling back.
        return value switch
        {
            "author" => GroupPlacementOmitAuthor.Author,
            "agent" => GroupPlacementOmitAuthor.Agent,
            "revit" => GroupPlacementOmitAuthor.Revit,
            string other => throw WireJson.NoMember(nameof(GroupPlacementOmitAuthor), other),
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        GroupPlacementOmitAuthor value,
        JsonSerializerOptions options)
    {
        // A value outside the named members, such as a cast integer, throws rather than being
        // written as a number.
        writer.WriteStringValue(value switch
        {
            GroupPlacementOmitAuthor.Author => "author",
            GroupPlacementOmitAuthor.Agent => "agent",
            GroupPlacementOmitAuthor.Revit => "revit",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
        });
    }
}
