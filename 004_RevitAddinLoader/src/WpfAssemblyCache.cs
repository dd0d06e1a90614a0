using System;
using System.Collections;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xaml;

namespace RevitAddin.Loader;

/// <summary>
/// Forgets the assembly metadata WPF cached so the outgoing payload's context can unload.
/// </summary>
/// <remarks>
/// WPF's SafeSecurityHelper keeps one process-lifetime cache keyed by assembly in each framework
/// dll, and every payload assembly it holds keeps that payload's load context alive. The caches
/// are static, so nothing releases them on its own. Drop the entries and the context drains like
/// every other payload reference.
///
/// Framework-private shape: never cast into it, only be removed from. A changed shape is a
/// bug report, not a condition to absorb, so each step that could be absent fails loudly.
/// </remarks>
internal static class WpfAssemblyCache
{
    /// <summary>
    /// Each of the three framework dlls carries its own copy of the helper, so each cache must be
    /// cleared separately.
    /// </summary>
    private static readonly (Assembly Owner, string Type)[] FrameworkCaches =
    {
        (typeof(Dispatcher).Assembly, "MS.Internal.WindowsBase.SafeSecurityHelper"),
        (typeof(Visual).Assembly, "MS.Internal.PresentationCore.SafeSecurityHelper"),
        (typeof(XamlServices).Assembly, "System.Xaml.SafeSecurityHelper"),
    };

    /// <summary>
    /// Removes every cached entry whose assembly payload code owns.
    /// </summary>
    public static void Forget(Func<Assembly, bool> belongsToPayload)
    {
        ArgumentNullException.ThrowIfNull(belongsToPayload);

        // The caches are cleared in this order. A shape failure throws before later caches are
        // visited, leaving earlier ones already cleared.
        foreach (var (owner, safeSecurityHelper) in FrameworkCaches)
        {
            var type =
                owner.GetType(safeSecurityHelper, throwOnError: false)
                ?? throw new InvalidOperationException(
                    $"WPF's assembly-name cache in {owner.GetName().Name} changed shape."
                );

            var cacheField =
                type.GetField(
                    "_assemblies",
                    BindingFlags.Static | BindingFlags.NonPublic
                )
                ?? throw new InvalidOperationException(
                    $"WPF's assembly-name cache in {owner.GetName().Name} changed shape."
                );

            // The helper's own lock object, taken so removal cannot race WPF adding an entry on
            // another thread.
            var syncObject =
                type
                    .GetField(
                        "syncObject",
                        BindingFlags.Static | BindingFlags.NonPublic
                    )
                    ?.GetValue(null)
                ?? throw new InvalidOperationException(
                    $"WPF's assembly-name cache in {owner.GetName().Name} changed shape."
                );

            lock (syncObject)
            {
                // WPF creates this lazily; when it was never created there is nothing cached
                // and nothing to remove.
                var value = cacheField.GetValue(null);

                if (value is null)
                {
                    continue;
                }

                if (value is not IDictionary cache)
                {
                    throw new InvalidOperationException(
                        $"WPF's assembly-name cache in {owner.GetName().Name} changed shape."
                    );
                }

                // Keys are collected first, because removing from an IDictionary while enumerating
                // its Keys invalidates the enumerator.
                var dead = new System.Collections.Generic.List<object>();

                foreach (var key in cache.Keys)
                {
                    // Non-Assembly keys and assemblies the predicate rejects stay cached.
                    if (key is Assembly assembly && belongsToPayload(assembly))
                    {
                        dead.Add(key);
                    }
                }

                foreach (var key in dead)
                {
                    cache.Remove(key);
                }
            }
        }
    }
}
