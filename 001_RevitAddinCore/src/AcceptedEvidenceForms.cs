using System.Runtime.CompilerServices;

namespace RevitAddin.Core;

/// <summary>
/// What has already been learned about a checkpoint's evidence texts: each check runs once per text
/// instance and its answer is kept while that text lives. A check that throws is not kept.
/// </summary>
internal static class AcceptedEvidenceForms
{
    private static readonly ConditionalWeakTable<string, object> ReadChecked = new();
    private static readonly ConditionalWeakTable<string, StrongBox<bool>> RecoveryState = new();
    private static readonly ConditionalWeakTable<string, StrongBox<bool>> Documents = new();
    private static readonly ConditionalWeakTable<string, StrongBox<bool>> Shareable = new();

    /// <summary>Runs <paramref name="validate"/> on read evidence unless this text already passed it.</summary>
    public static void CheckRead(string json, Action<string> validate)
    {
        ArgumentNullException.ThrowIfNull(json);
        if (ReadChecked.TryGetValue(json, out _)) return;
        validate(json);
        ReadChecked.AddOrUpdate(json, json);
    }

    /// <summary>Whether recovery evidence holds a non-empty state, as <paramref name="read"/> says.</summary>
    public static bool RecoveryHasState(string json, Func<string, bool> read) => Kept(RecoveryState, json, () => read(json));

    /// <summary>Whether the text is a complete JSON document, as <paramref name="isDocument"/> says.</summary>
    public static bool IsDocument(string text, Func<string, bool> isDocument) => Kept(Documents, text, () => isDocument(text));

    /// <summary>Whether the evidence may be stored in shared parts, as <paramref name="reassembles"/> says.</summary>
    public static bool CanShare(string evidence, Func<bool> reassembles) => Kept(Shareable, evidence, reassembles);

    private static bool Kept(ConditionalWeakTable<string, StrongBox<bool>> table, string text, Func<bool> answer)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (table.TryGetValue(text, out var kept)) return kept.Value;
        var made = new StrongBox<bool>(answer());
        return table.GetValue(text, _ => made).Value;
    }
}
