namespace RevitAddin.Core;

/// <summary>
/// The library's standing rule for a failed transaction — one rule, so its
/// spellings cannot drift apart.
/// </summary>
public static class TransactionFailureDefault
{
    /// <summary>
    /// Whether a transaction belongs under the library's standing default. Three
    /// conditions, all of them required:
    ///
    /// Lanlafen-named — a tool's own transaction names itself first, and a foreign one
    /// is never the library's to take over.
    ///
    /// Outside an edit scope — a scope is its surface's own arrangement, so only a
    /// bare transaction is defaulted.
    ///
    /// Without a preprocessor of its own — one already installed answers for itself.
    ///</summary>
    public static bool Applies(string? transactionName, Func<bool> inEditScope, Func<bool> hasOwnPreprocessor)
        => transactionName is not null
        && transactionName.StartsWith("Lanlafen AI: ", StringComparison.Ordinal)
        && !inEditScope() && !hasOwnPreprocessor();
}
