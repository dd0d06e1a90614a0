using System.Runtime.CompilerServices;
using System.Text.Json;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>One stored design text, checked and read into its model.</summary>
internal sealed record AcceptedDesignForm(ModelSnapshot Model)
{
    private Func<NativeCheckpointEntry, bool>? _namedByDesign;

    /// <summary>Whether an inventory entry is one this design still names (made once per form).</summary>
    public Func<NativeCheckpointEntry, bool> NamedByDesign => _namedByDesign ??= AcceptedCheckpoint.NamedByDesign(Model);
}

/// <summary>
/// The forms of a checkpoint's stored design text: its JSON, its checked model and its shared
/// (deduplicated) storage. Each form is made once per text instance and kept while that text
/// lives; a check that throws is not kept, so it throws again on the next read.
/// </summary>
internal static class AcceptedDesignForms
{
    private static readonly ConditionalWeakTable<string, AcceptedDesignForm> Checked = new();
    private static readonly ConditionalWeakTable<string, StrongBox<AcceptedCheckpointWire.SharedSnapshotValues?>> Shared = new();

    /// <summary>The design's stored text.</summary>
    public static string JsonOf(ModelSnapshot design) => JsonSerializer.Serialize(design);

    /// <summary>The checked model of <paramref name="json"/>; <paramref name="check"/> runs once per text.</summary>
    public static AcceptedDesignForm CheckedOf(string json, Func<string, ModelSnapshot> check)
    {
        ArgumentNullException.ThrowIfNull(json);
        if (Checked.TryGetValue(json, out AcceptedDesignForm? form)) return form;
        form = new AcceptedDesignForm(check(json));
        return Checked.GetValue(json, _ => form);
    }

    /// <summary>The text's shared storage, or null when it repeats no subtree.</summary>
    public static AcceptedCheckpointWire.SharedSnapshotValues? SharedOf(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        if (Shared.TryGetValue(json, out var kept)) return kept.Value;
        var made = new StrongBox<AcceptedCheckpointWire.SharedSnapshotValues?>(AcceptedCheckpointWire.SharedSnapshotValues.Of(json));
        return Shared.GetValue(json, _ => made).Value;
    }
}
