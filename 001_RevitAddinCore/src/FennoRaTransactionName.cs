namespace RevitAddin.Core;

/// <summary>
/// The names of the transactions the add-in opens, as Revit's undo list and the change log show
/// them. Every name carries the brand prefix, so the add-in's own writes (and its bookkeeping,
/// which the forward pass swallows as its echo) stay distinguishable from a person's.
/// </summary>
public static class FennoRaTransactionName
{
    /// <summary>The brand every add-in transaction name starts with.</summary>
    public const string Prefix = "Lanlafen AI: ";

    /// <summary>The transaction group of a whole forward pass.</summary>
    public const string ApplyForwardPass = Prefix + "Apply design";

    /// <summary>Writing the project stamp that binds the document to its project.</summary>
    public const string BindProject = Prefix + "Bind project";

    /// <summary>Writing the project stamp that disconnects the document from its project.</summary>
    public const string DisconnectProject = Prefix + "Disconnect project";

    /// <summary>Recording the applied baselines of a pass.</summary>
    public const string RecordAppliedBaselines = Prefix + "Record applied baselines";

    /// <summary>The start of every name that records reverse-read baseline stamps.</summary>
    public const string ReverseReadBaselineStampsPrefix = Prefix + "Record read baselines";

    /// <summary>
    /// The name of one write: its kind, the operation, and the element it is for when there is one,
    /// e.g. <c>Lanlafen AI: Connect Reviewed pipe elbow (Pipe 3)</c>.
    /// </summary>
    public static string For(TransactionOp op, string operation, string? sourceName = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operation);
        var name = $"{Prefix}{op} {operation}";
        return string.IsNullOrEmpty(sourceName) ? name : $"{name} ({sourceName})";
    }

    /// <summary>The group name of a forward pass that starts with <paramref name="pendingBefore"/> elements pending.</summary>
    public static string ForApplyPass(int pendingBefore) =>
        pendingBefore > 0 ? $"{ApplyForwardPass} ({pendingBefore} pending)" : ApplyForwardPass;

    /// <summary>The name recording <paramref name="count"/> reverse-read baseline stamps.</summary>
    public static string RecordReverseReadBaselines(int count) => $"{ReverseReadBaselineStampsPrefix} ({count})";

    /// <summary>The name itself, once it is shown to be an add-in transaction name; anything else is refused.</summary>
    public static string Require(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (!name.StartsWith(Prefix, StringComparison.Ordinal) || name.Length == Prefix.Length)
            throw new ArgumentException($"'{name}' is not a Lanlafen AI transaction name.", nameof(name));
        return name;
    }
}
