using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

public static partial class NativeRelations
{
    /// <summary>
    /// The fields of a related element that an anchor write releases to move with it. A known
    /// anchor write that does not move the relation releases nothing (null means "any write");
    /// a pin holds where the relation lets it; a person's element is taken along only where the
    /// relation carries a person's element with its anchor. A relation that takes the anchor's
    /// fields releases those written fields as well.
    /// </summary>
    public static ElementField[] Releases(NativeRelation relation, IReadOnlyCollection<ElementField>? anchorWrite, bool owned, bool pinned)
    {
        var row = RowOf(relation);
        if (anchorWrite is not null && !row.AnchorMoves(anchorWrite))
            return [];
        if (pinned && row.PinHolds)
            return [];
        if (!owned && !row.PersonsTake)
            return [];
        return row.TakesTheAnchorsFields && anchorWrite is not null
            ? row.Derived.Union(anchorWrite).ToArray()
            : row.Derived;
    }
}
