namespace RevitAddin.Core;

using RevitAddin.Core.Wire;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;

/// <summary>
/// One elbow between two stated pipe systems. Two typed endpoints — position, direction, diameter, system.
/// The CAD source's pipe-connectivity review is part of this command's definition, applied at runtime. Anything other
/// than two confirmed systems crossing falls to the shared import placeholder.
/// </summary>
public sealed record CreateRoutedPipeElbowCommand(
    string SourceName,
    ReviewedPipeEnd First = null,
    ReviewedPipeEnd Second = null) : IElementCommand
{
    private const string Owner = "CADSource";
    private const string ConnectivityReview = "ConnectivityReview";

    public string Kind => "family";

    public TypeAuthority Authority => TypeAuthority.Stated;

    /// <summary>
    /// A root this rule converts: an elbow, at exactly two connectors, each in the piping domain, under the
    /// importer's placeholder and ownership marks, with the source's confirmed connectivity review.
    /// </summary>
    internal static bool IsRequested(FamilyInstance family) =>
        family.IfcType == "IfcPipeFitting"
        && family.Mep is { } mep
        && mep.PartType == MepPartType.Elbow
        && mep.Connectors is { Count: 2 } connectors
        && mep.Connectors.All(connector => connector.Domain == MepDomain.Piping)
        && string.IsNullOrEmpty(family.FamilyType?.Family)
        && string.IsNullOrEmpty(family.FamilyType?.TypeName)
        && ImportPlaceholderContract.IsMesh(family.PropertySets?.GetValueOrDefault("FennoRa_ImportPlaceholder"))
        && family.PropertySets?.GetValueOrDefault("FennoRa_Ownership")?.GetValueOrDefault("Owner") is { ValueKind: JsonValueKind.String } owner
        && owner.GetString() == "Lanlafen AI"
        && family.PropertySets?.GetValueOrDefault(Owner)?.GetValueOrDefault(ConnectivityReview) is { ValueKind: JsonValueKind.String } review
        && review.GetString() == "confirmed";

    /// <summary>Record the two typed sockets, ordered by the element's own joint ids. Anything but two
    /// distinct confirmed systems crossing leaves the shared import placeholder.</summary>
    internal CreateRoutedPipeElbowCommand WithSockets(List<(int Joint, ReviewedPipeEnd End)> claims)
    {
        // A null list or any count other than two leaves the command unchanged, so First and
        // Second stay null and the element keeps the shared import placeholder.
        if (claims?.Count != 2)
        {
            return this;
        }

        var (firstJoint, firstEnd) = claims[0];
        var (secondJoint, secondEnd) = claims[1];
        // Claims may arrive in any order; swapping puts the lower joint id first, so First always
        // maps to joint 0 whatever order the claims came in.
        if (firstJoint > secondJoint)
        {
            (firstJoint, firstEnd, secondJoint, secondEnd) = (secondJoint, secondEnd, firstJoint, firstEnd);
        }

        // Only joints exactly 0 and 1 qualify. A duplicate joint such as (0,0), an id outside that
        // pair, or both ends naming the same system returns this unchanged.
        return firstJoint == 0 && secondJoint == 1 && firstEnd.SourceName != secondEnd.SourceName
            ? this with { First = firstEnd, Second = secondEnd }
            : this;
    }
}
