using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Threading;
using RevitAddin.Core;
using RevitAddin.Update;
using Serilog;

namespace RevitAddin.Loader;

/// <summary>
/// The loader world's side of the swap: starts a candidate inside its own load context, keeps the
/// running identity current only while its payload runs, and - when a payload stops - takes back
/// every reference the host lent so that the unload can be proven rather than hoped for.
/// </summary>
internal sealed class PayloadRuntime : IPayloadRuntime
{
    /// <summary>
    /// Holds the loader's reference to the payload instance. Once Release clears it, this wrapper
    /// no longer roots the payload's types, while Identity and Context stay readable for the
    /// unload.
    /// </summary>
    private sealed class LoadedPayload : IActivePayload
    {
        private IPayload? _payload;

        public LoadedPayload(IPayload payload, PayloadLoadContext context, RunningPayload identity)
        {
            _payload = payload;
            Identity = identity;
            Context = context;
        }

        public RunningPayload Identity { get; }

        public PayloadLoadContext Context { get; }

        /// <summary>
        /// Asks the payload whether it is idle; a released payload counts as idle.
        /// </summary>
        public bool IsIdle => _payload?.IsIdle ?? true;

        /// <summary>
        /// Stops the payload; any refusal is logged, never propagated - the host bindings are
        /// released either way.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryStop(ILogger log)
        {
            // Kept out of line by NoInlining so any temporaries that refer to payload types live
            // only in this frame and are gone once it returns.
            try
            {
                _payload?.Stop();
                return true;
            }
            catch (Exception ex)
            {
                log.Error(ex, "[loader] {Payload} threw from Stop; its host bindings are released anyway", Identity.Label);
                return false;
            }
        }

        /// <summary>Drops the loader's reference to the instance.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Release() => _payload = null;
    }

    /// <summary>
    /// A payload must ship an assembly and an entry type under exactly these names, or its start
    /// fails.
    /// </summary>
    private const string EntryAssemblyName = "RevitAddin";
    private const string EntryTypeName = "RevitAddin.App";

    private readonly RevitEventHub _events;
    private readonly LoaderRibbon _ribbon;
    private readonly LoaderPane _pane;
    private readonly IPayloadHost _host;
    private readonly ILogger _log;
    private readonly AssemblyLoadContext _loaderContext;
    private readonly JsonMetadataCache _jsonMetadata;
    private RunningPayload? _hosted;

    public PayloadRuntime(
        RevitEventHub events,
        LoaderRibbon ribbon,
        LoaderPane pane,
        IPayloadHost host,
        ILogger log)
    {
        _events = events ?? throw new ArgumentNullException(nameof(events));
        _ribbon = ribbon ?? throw new ArgumentNullException(nameof(ribbon));
        _pane = pane ?? throw new ArgumentNullException(nameof(pane));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _log = log ?? throw new ArgumentNullException(nameof(log));

        // The context the loader's own assemblies load into: every add-in context falls back to it
        // for the host types it needs.
        _loaderContext = AssemblyLoadContext.GetLoadContext(typeof(LoaderApp).Assembly)
            ?? throw new InvalidOperationException("The loader's own assembly reports no load context.");

        // Find the JSON metadata cache that must be cleared before an unload is proven; a problem
        // finding it is logged, and the unload proof still decides every swap.
        _jsonMetadata = JsonMetadataCache.Discover(
            problem => log.Error("[loader] {Problem} The unload proof still decides every swap.", problem));
    }

    /// <summary>
    /// Read without a lock. Volatile pairs with the writes in StartIn and Deactivate, so a reader
    /// sees either the latest identity or null.
    /// </summary>
    public RunningPayload? HostedIdentity => Volatile.Read(ref _hosted);

    public IActivePayload Activate(PayloadCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        var plan = PayloadLoadPlan.For(candidate);
        // The loader's context is passed as the fallback, so the IPayload the payload implements
        // is the loader's own type, which the cast in StartIn depends on.
        var context = new PayloadLoadContext(plan.ContextName, plan.AssemblyNames, _loaderContext, typeof(LoaderApp).Assembly.Location);
        try
        {
            return StartIn(context, plan, candidate);
        }
        catch
        {
            // Nothing references the context yet, so it is released at once.
            context.BeginUnload();
            _log.Information("[loader] payload context {Context} released after a failed start", plan.ContextName);
            throw;
        }
    }

    public PendingUnload Deactivate(IActivePayload active)
    {
        // The order matters: stop, clear the identity, take back the host bindings, drop the
        // instance, clear the caches, and only then unload.
        var payload = Own(active);
        var label = payload.Identity.Label;
        var stopped = payload.TryStop(_log);

        // The identity must not outlive the payload behind it: it is cleared the same instant the
        // payload stops, before its context can possibly die.
        Volatile.Write(ref _hosted, null);

        // Each reset is independent: one failure must not skip the rest and leave a dead
        // payload's bindings behind.
        var resetWasComplete = TryResetHost(label);
        // Dropped after the host resets and before the cache clear and unload, so the proof does
        // not see this wrapper's reference.
        payload.Release();
        var context = payload.Context;
        // Per-step, like the host resets, so a failing cache step cannot skip the rest.
        resetWasComplete &= TryReset(() => ClearCachesBeforeProof(context), "shared cache references to its types and assemblies", label);

        // Unload begins even when the resets were incomplete; only the proof is withheld.
        context.BeginUnload();

        if (!resetWasComplete)
        {
            // Decided as unproven without attempting a proof, since a binding left behind could
            // keep the context alive.
            var unproven = new PayloadUnload(false, 0);
            _log.Error(
                "[loader] {Payload} stopped, but the host could not take back all it lent, so its context cannot be proven unloaded: {Verdict}",
                label, unproven.Reason);
            return PendingUnload.Decided(context.Name, unproven);
        }

        // The common case is that the context dies right here; the proof then runs synchronously,
        // so the replacement starts only after the context is dead. What could not die here is
        // watched later.
        var proof = context.Unload(3);
        if (proof.Unloaded)
        {
            _log.Information("[loader] {Payload} context unloaded before starting its replacement", label);
            return PendingUnload.Decided(context.Name, proof);
        }

        _log.Information("[loader] {Payload} stopped{Clean}; its context is unloading, and the proof is taken later",
            label, stopped ? string.Empty : " (its Stop threw)");
        return new PendingUnload(
            context.Name,
            context.Unload,
            () => ClearCachesBeforeProof(context));
    }

    /// <summary>
    /// Only stops the payload. The host bindings, the hosted identity and the context are all left
    /// as they are.
    /// </summary>
    public void StopAtShutdown(IActivePayload active)
    {
        // The host is about to leave the process; no context release and no bookkeeping survive it.
        Own(active).TryStop(_log);
    }

    private static LoadedPayload Own(IActivePayload active)
    {
        ArgumentNullException.ThrowIfNull(active);
        // A payload wrapper from anywhere else is refused with an ArgumentException rather than
        // half-handled.
        return active as LoadedPayload
            ?? throw new ArgumentException("This payload was not started by this runtime.", nameof(active));
    }

    /// <summary>
    /// For example, a Staged candidate yields a RunningPayload with its manifest sha. Any other
    /// candidate yields a null sha, so the host's RunningPayloadSha256 reports null for it.
    /// </summary>
    private static RunningPayload IdentityOf(PayloadCandidate candidate, IPayload payload) => candidate switch
    {
        // A staged payload is named by its manifest; any other candidate names itself.
        PayloadCandidate.Staged staged => new RunningPayload(
            staged.Payload.ManifestSha256,
            staged.Payload.Manifest.SourceCommit,
            staged.Payload.Manifest.PayloadLabel),
        _ => new RunningPayload(null, payload.SourceCommit, payload.Label),
    };

    /// <summary>
    /// NoInlining keeps the locals that hold payload objects in this frame, which is gone before
    /// the context's unload is proven.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private LoadedPayload StartIn(PayloadLoadContext context, PayloadLoadPlan plan, PayloadCandidate candidate)
    {
        // The entry type must implement the loader's IPayload; anything else is refused as a
        // failed start.
        var instance = PayloadLoadPlan.CreateEntry(plan.LoadInto(context), EntryAssemblyName, EntryTypeName);
        // Checked against the loader's own IPayload type, so an entry type that only matches by
        // name is still refused.
        if (instance is not IPayload payload)
        {
            throw new PayloadStartFailedException(
                $"'{EntryTypeName}' in '{plan.ContextName}' is not an {nameof(IPayload)}.",
                new InvalidCastException($"'{instance.GetType().AssemblyQualifiedName}' does not implement '{typeof(IPayload).AssemblyQualifiedName}'."));
        }

        RunningPayload identity;
        try
        {
            // For non-staged candidates this reads the payload's own SourceCommit and Label, which
            // runs payload code and can throw.
            identity = IdentityOf(candidate, payload);
        }
        catch (Exception ex)
        {
            throw new PayloadStartFailedException(
                $"The payload in '{plan.ContextName}' could not say what it is.", ex);
        }

        // The identity is current for the whole of Start, so a binding the payload makes is
        // current with it; if Start throws, whatever it managed to bind is released before the
        // context is given up for lost.
        Volatile.Write(ref _hosted, identity);
        try
        {
            payload.Start(_host);
        }
        catch (Exception ex)
        {
            // First reset, then Stop, then clear the identity. Bindings made during Start are
            // taken back while the identity still names this payload, and Activate's catch then
            // begins the unload.
            TryResetHost(identity.Label);
            StopAfterFailedStart(payload, identity);
            Volatile.Write(ref _hosted, null);
            throw new PayloadStartFailedException($"{identity.Label} threw from Start.", ex);
        }

        return new LoadedPayload(payload, context, identity);
    }

    private void StopAfterFailedStart(IPayload payload, RunningPayload identity)
    {
        try
        {
            payload.Stop();
        }
        catch (Exception ex)
        {
            _log.Error(ex, "[loader] {Payload} threw from Stop after its Start failed", identity.Label);
        }
    }

    private bool TryResetHost(string label)
    {
        // Every step runs whatever the others did; the result is false if any one of them failed.
        var complete = TryReset(_events.DetachPayloadHandlers, "its Revit event handlers", label);
        complete &= TryReset(_ribbon.Unbind, "its ribbon commands", label);
        complete &= TryReset(() => _pane.SetContent(null), "its pane content", label);
        return complete;
    }

    private bool TryReset(Action step, string what, string label)
    {
        try
        {
            step();
            return true;
        }
        catch (Exception ex)
        {
            _log.Error(ex, "[loader] could not take back {What} from {Payload}", what, label);
            return false;
        }
    }

    // JsonMetadataCache.Clear runs before WpfAssemblyCache.Forget.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ClearCachesBeforeProof(PayloadLoadContext context)
    {
        _jsonMetadata.Clear();
        // Forgets only the assemblies this payload's context owns, and leaves entries from other
        // contexts in place.
        WpfAssemblyCache.Forget(assembly => context.OwnsAssembly(assembly));
    }
}
