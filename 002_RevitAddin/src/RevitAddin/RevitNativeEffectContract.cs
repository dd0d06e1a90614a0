using System;
using System.Collections.Generic;

namespace RevitAddin;

/// <summary>
/// A native command's exact observed effect: the element ids it adds, modifies
/// and deletes plus an output-specific proof callback that returns a failure
/// reason, or null when the effect is proven.
/// </summary>
internal sealed record RevitNativeEffectContract(
    string Description,
    IReadOnlySet<long> Added,
    IReadOnlySet<long> Modified,
    IReadOnlySet<long> Deleted,
    Func<string?> Verify)
{
    /// <summary>
    /// A single shared instance: every set is empty and Verify always returns null, so it proves a
    /// command that writes nothing.
    /// </summary>
    internal static RevitNativeEffectContract Empty { get; } = new(
        "no native writes", new HashSet<long>(), new HashSet<long>(), new HashSet<long>(), () => null);
}
