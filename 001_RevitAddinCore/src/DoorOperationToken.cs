namespace RevitAddin.Core;

/// <summary>
/// What a door states of its operation: the mechanism, the leaf count, and whether it is handed the other way. Together they fuse into the one token
/// the operation attribute takes.
/// </summary>
public readonly record struct DoorOperationFacts(string? Mechanism, int? PanelCount, bool? HandFlipped = null);

/// <summary>A door's fused operation token, and the user-defined label a combination off the list carries.</summary>
public readonly record struct FusedDoorOperation(string Token, string? UserDefinedLabel);

/// <summary>
/// The one mapping between a door's mechanism, leaf count, and hand and the IFC fused operation token, both directions. A combination off the list fuses
/// to USERDEFINED with the mechanism as its label; a door with no mechanism fuses to NOTDEFINED.
/// </summary>
public static class DoorOperationToken
{
    public const string UserDefined = "USERDEFINED";
    public const string NotDefined = "NOTDEFINED";

    /// <summary>
    /// Mechanism, leaf count (capped at two), and the hand that is only ever asked of a single leaf.
    /// </summary>
    private static readonly Dictionary<(string Mechanism, int PanelCount, bool? HandFlipped), string> Fused = new()
    {
        [("swinging", 1, true)] = "SINGLE_SWING_LEFT",
        [("swinging", 1, false)] = "SINGLE_SWING_RIGHT",
        [("swinging", 2, null)] = "DOUBLE_DOOR_SINGLE_SWING",
        [("double_acting", 1, true)] = "DOUBLE_SWING_LEFT",
        [("double_acting", 1, false)] = "DOUBLE_SWING_RIGHT",
        [("double_acting", 2, null)] = "DOUBLE_DOOR_DOUBLE_SWING",
        [("sliding", 1, true)] = "SLIDING_TO_LEFT",
        [("sliding", 1, false)] = "SLIDING_TO_RIGHT",
        [("sliding", 2, null)] = "DOUBLE_DOOR_SLIDING",
        [("folding", 1, true)] = "FOLDING_TO_LEFT",
        [("folding", 1, false)] = "FOLDING_TO_RIGHT",
        [("folding", 2, null)] = "DOUBLE_DOOR_FOLDING",
        [("revolving", 1, null)] = "REVOLVING",
        [("rollingup", 1, null)] = "ROLLINGUP",
    };

    /// <summary>The fused tokens read back to their facts.</summary>
    private static readonly Dictionary<string, (string Mechanism, int PanelCount, bool? HandFlipped)> Unfused;

    /// <summary>What a token that states nothing reads as.</summary>
    private static readonly DoorOperationFacts Silent = new(null, null);

    /// <summary>
    /// Spellings no table here fuses; they read back as stating nothing.
    /// </summary>
    public static IReadOnlyCollection<string> Undecodable => UndecodableTokens;
    /// <summary>
    /// These spellings are absent from Fused. Unfuse checks them first and returns nothing for
    /// them.
    /// </summary>
    private static readonly HashSet<string> UndecodableTokens = new(StringComparer.Ordinal)
    {
        "SWING_FIXED_LEFT", "SWING_FIXED_RIGHT", "DOUBLE_DOOR_SINGLE_SWING_OPPOSITE_LEFT", "DOUBLE_DOOR_SINGLE_SWING_OPPOSITE_RIGHT",
    };

    /// <summary>
    /// Every token a door of the given mechanism could fuse to, in ordinal order. An empty mechanism takes every mechanism. Multi-leaf selects the
    /// double-door spellings, false the single ones; null keeps both.
    /// </summary>
    public static IReadOnlyList<string> TokensFor(string mechanism, bool? multiLeaf)
        => Fused.Where(entry => (mechanism.Length == 0 || entry.Key.Mechanism == mechanism)
                && (multiLeaf is null || (entry.Key.PanelCount > 1) == multiLeaf.Value))
            .Select(entry => entry.Value).OrderBy(token => token, StringComparer.Ordinal).ToList();

    /// <summary>
    /// A recognised combination fuses to its token, and one off the list becomes USERDEFINED carrying its mechanism as the label; no mechanism is NOTDEFINED.
    /// Hand is asked only of a single leaf whose mechanism is handed, and then defaults to not flipped.
    /// </summary>
    public static FusedDoorOperation Fuse(string mechanism, int panelCount, bool? handFlipped)
    {
        if (string.IsNullOrEmpty(mechanism))
        {
            return new FusedDoorOperation(NotDefined, null);
        }
        // Hand is keyed only for one leaf or fewer. With two or more leaves it is forced to null,
        // so a stated hand is ignored there.
        var hand = panelCount <= 1 && DoorPanelOperations.HandIsMeaningful(mechanism) ? handFlipped ?? false : (bool?)null;
        // The leaf count is capped at two: three swinging leaves fuse to DOUBLE_DOOR_SINGLE_SWING
        // and read back as two. A count of zero or less has no entry and becomes USERDEFINED.
        return Fused.TryGetValue((mechanism, Math.Min(panelCount, 2), hand), out var token)
            ? new FusedDoorOperation(token, null)
            : new FusedDoorOperation(UserDefined, mechanism.ToUpperInvariant());
    }

    /// <summary>
    /// Reads a fused token back to its facts. Empty, NOTDEFINED, undecodable and unknown tokens state nothing; USERDEFINED reads as a user-defined mechanism.
    /// </summary>
    public static DoorOperationFacts Unfuse(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return Silent;
        // Matching ignores surrounding spaces and case, so " rollingup " reads as ROLLINGUP.
        var key = token.Trim().ToUpperInvariant();
        if (key == NotDefined || UndecodableTokens.Contains(key)) return Silent;
        // USERDEFINED carries no leaf count or hand, and the label given at fuse time is not read
        // back.
        if (key == UserDefined) return new DoorOperationFacts("userdefined", null);
        return Unfused.TryGetValue(key, out var facts) ? new DoorOperationFacts(facts.Mechanism, facts.PanelCount, facts.HandFlipped) : Silent;
    }

    static DoorOperationToken()
    {
        // ToDictionary throws on a duplicate value, so every token in Fused must stay unique for
        // the reverse lookup to exist.
        Unfused = Fused.ToDictionary(entry => entry.Value, entry => entry.Key, StringComparer.Ordinal);
    }
}
