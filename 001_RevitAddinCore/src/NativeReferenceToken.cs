using System.Globalization;

namespace RevitAddin.Core;

/// <summary>
/// How a native element reference is recorded.
///
///   null                  no reference; nothing is recorded and no edge is made.
///   zero or negative      the number itself, never a dependency.
///   identity              a positive id whose referred element has a known identity.
///   "unresolved:N"        a positive id with no known identity, recorded opaque.
///
/// A positive id is a dependency unless it names the referring element itself.
/// </summary>
public static class NativeReferenceToken
{
    private const string UnresolvedPrefix = "unresolved:";

    public const string Unavailable = "unavailable";

    /// <summary>
    /// A parameter definition can be read when its id is positive or it is a
    /// public built-in definition.
    /// </summary>
    public static bool CanReadParameterDefinition(long parameterId, bool publicBuiltInDefinition)
        => parameterId > 0 || publicBuiltInDefinition;

    public static string DescribeUnavailableParameter(
        string referringIdentity,
        long parameterId) =>
        referringIdentity + " has native parameter " + parameterId.ToString(CultureInfo.InvariantCulture)
        + ", whose definition Revit does not expose publicly";

    /// <summary>
    /// Token for a native element reference. <paramref name="identity"/> is the
    /// identity of the referred element; when it is null, a positive id is
    /// recorded as an opaque token. IsDependency is set when a positive id names
    /// an element other than the referring one.
    /// </summary>
    public static Recorded Of(long? referencedId, long referringId, string identity)
    {
        // A missing reference yields no token and no dependency, so no edge is made.
        if (referencedId is not { } referenced)
            return new(null, false, false);
        // Zero and negative ids are kept as their digits, never opaque and never a dependency, so
        // -1 records as "-1".
        if (referenced <= 0)
            return new(referenced.ToString(CultureInfo.InvariantCulture), false, false);
        // A self-reference still gets a token but is not a dependency, so no edge loops back to
        // the referring element.
        bool dependency = referenced != referringId;
        // Only a missing identity makes the token opaque, so id 42 with none records as
        // "unresolved:42".
        return identity is not null
            ? new(identity, dependency, false)
            : new(Opaque(referenced), dependency, true);
    }

    /// <summary>
    /// Invariant culture keeps the digits the same on every machine, so recorded tokens compare
    /// equal.
    /// </summary>
    public static string Opaque(long id)
        => UnresolvedPrefix + id.ToString(CultureInfo.InvariantCulture);

    public static string DescribeUnloadedLink(string referringIdentity, string role, long linkedId)
        => $"{referringIdentity} refers to element {linkedId.ToString(CultureInfo.InvariantCulture)} through {role}, in a link that is not loaded";

    public static string DescribeUnavailable(string referringIdentity, string role)
        => referringIdentity + " has " + role + ", which Revit reports without a reference";

    public static string Describe(string referringIdentity, string role, long id)
        => $"{referringIdentity} refers to element {id.ToString(CultureInfo.InvariantCulture)} through {role}, and the document has no element with that id";

    public readonly record struct Recorded(
        string? Token,
        bool IsDependency,
        bool IsOpaque);
}
