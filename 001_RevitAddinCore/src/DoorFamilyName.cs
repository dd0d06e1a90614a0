namespace RevitAddin.Core;

/// <summary>
/// What a door family's own words state: the mechanism they name and the leaf count. The names are matched on word tokens, never on substrings.
/// </summary>
public static partial class DoorFamilyName
{
    /// <summary>Mechanism phrases; a name that shows forms of more than one mechanism names none.</summary>
    private static readonly (string Mechanism, string[] Phrases)[] MechanismPhrases =
    {
        ("rollingup", new[] { "rolling", "coiling", "roll up", "rollup" }),
        ("sliding", new[] { "sliding", "slider", "bypass", "patio" }),
        ("sliding", new[] { "pocket" }),
        ("folding", new[] { "bifold", "bi fold", "folding" }),
        ("revolving", new[] { "revolving" }),
        ("double_acting", new[] { "double acting", "dbl acting", "double action" }),
    };

    /// <summary>
    /// These only block the swinging default for a name that states a leaf count without naming a
    /// mechanism; they never name a mechanism themselves.
    /// </summary>
    private static readonly string[] OverheadPhrases = { "overhead", "garage", "sectional" };

    /// <summary>Pairs: named a pair unless the next word says acting or action.</summary>
    private static readonly string[] PairWords = { "double", "dbl", "pair" };

    private static readonly string[] SingleWords = { "single", "sgl" };

    private static readonly string[] ActingWords = { "acting", "action" };

    /// <summary>
    /// What an operation the agent stated must carry: the candidate's own mechanism when it names one, else the name's, and the candidate's own leaf
    /// count when it is positive, else the name's.
    /// </summary>
    public static DoorOperationFacts Stated(OpeningSymbolInfo candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        var read = Read(candidate);
        // The candidate's own operation wins over its name. The name fills in only what the
        // candidate leaves unstated.
        var named = DoorPanelOperations.NamesAMechanism(candidate.Operation) ? candidate.Operation : read.Mechanism;
        return new DoorOperationFacts(named, candidate.PanelCount is > 0 ? candidate.PanelCount : read.PanelCount);
    }

    /// <summary>
    /// What only a door's own family and type name states: its mechanism and its leaf count. A gate states nothing. A name that states only a leaf count
    /// defaults to swinging unless it names an overhead door.
    /// </summary>
    public static DoorOperationFacts Read(OpeningSymbolInfo candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // A gate reads as stating nothing, so Stated falls back to the candidate's own operation
        // and leaf count alone.
        if (DoorKinds.Of(candidate) != DoorKinds.Door) return new DoorOperationFacts(null, null);
        return Read(candidate.FamilyName + " " + SymbolTypeMint.AuthoredTypeName(candidate.Name, candidate.MintedByFennoRa));
    }

    public static DoorOperationFacts Read(string name)
    {
        var words = DoorKinds.NameTokens(name);
        // Distinct merges the two sliding entries, so "Pocket Patio" names one mechanism, sliding,
        // rather than two.
        var mechanisms = MechanismPhrases
            .Where(entry => entry.Phrases.Any(phrase => Holds(words, phrase)))
            .Select(entry => entry.Mechanism).Distinct().ToList();
        var panelCount = Leaves(words, mechanisms);
        // Two or more distinct mechanisms cancel out to null. For example, "Bifold Sliding" names
        // none.
        var mechanism = mechanisms.Count switch
        {
            1 => mechanisms[0],
            0 when panelCount is not null && !OverheadPhrases.Any(phrase => Holds(words, phrase)) => "swinging",
            _ => null,
        };
        // A leaf count is reported only alongside a mechanism. "Double Garage" has a count but no
        // mechanism, so both come back null.
        return new DoorOperationFacts(
            mechanism,
            mechanism is not null ? panelCount : null);
    }

    private static bool Holds(string[] words, string phrase)
    {
        // A multi-word phrase must match consecutive tokens. "roll up" matches the tokens roll and
        // up, while "rollup" matches only the single token.
        var needle = phrase.Split(' ');
        for (var at = 0; at + needle.Length <= words.Length; at++)
            if (words.AsSpan(at, needle.Length).SequenceEqual(needle))
                return true;
        return false;
    }
}
