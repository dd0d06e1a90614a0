namespace RevitAddin.Core;

// The leaf count a door name states, read by Read(string) and held by no piece.
public static partial class DoorFamilyName
{
    /// <summary>
    /// The leaf count the name's words state: 2 for a pair word (double, dbl, pair) unless the
    /// next word says acting or action (that names the double-acting mechanism, not a pair), 1
    /// for a single word, null when the name states none. The mechanisms found do not change
    /// the count; Read reports it only alongside a mechanism.
    /// </summary>
    private static int? Leaves(string[] words, IReadOnlyList<string> mechanisms)
    {
        _ = mechanisms;
        for (var at = 0; at < words.Length; at++)
        {
            if (PairWords.Contains(words[at])
                && (at + 1 >= words.Length || !ActingWords.Contains(words[at + 1])))
                return 2;
        }
        return words.Any(word => SingleWords.Contains(word)) ? 1 : null;
    }
}
