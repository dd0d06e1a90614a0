using System.Reflection;
using System.Runtime.CompilerServices;
using RevitAddin.Update;

namespace RevitAddin.Tests.Update;

/// <summary>
/// The loader's runtime half without its ribbon and pane: each candidate's verified assemblies
/// go into their own collectible <see cref="PayloadLoadContext"/> through its
/// <see cref="PayloadLoadPlan"/>, the entry object is created from them, and deactivation hands
/// back a <see cref="PendingUnload"/> that measures the context's real unload.
/// </summary>
internal sealed class AssemblyPayloadRuntime(Func<TimeSpan> clock) : IPayloadRuntime
{
    public const string EntryAssembly = "RevitAddin.Update";
    public const string EntryType = "RevitAddin.Update.NoticeBarState";

    /// <summary>Set to make the next activation's entry fail to start.</summary>
    public bool FailNextStart { get; set; }

    public bool Busy { get; set; }

    public List<string> Stopped { get; } = [];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IActivePayload Activate(PayloadCandidate candidate)
    {
        var plan = PayloadLoadPlan.For(candidate);
        var context = new PayloadLoadContext(plan.ContextName, plan.AssemblyNames);
        var loaded = plan.LoadInto(context);
        if (FailNextStart)
        {
            FailNextStart = false;
            context.Unload();
            throw new PayloadStartFailedException("The payload's start threw.", new InvalidOperationException("no service"));
        }

        var entry = loaded.Count == 0 ? null : PayloadLoadPlan.CreateEntry(loaded, EntryAssembly, EntryType);
        var identity = candidate is PayloadCandidate.Staged staged
            ? new RunningPayload(staged.Payload.ManifestSha256, staged.Payload.Manifest.SourceCommit, staged.Payload.Manifest.PayloadLabel)
            : new RunningPayload(null!, new string('0', 40), "installed");
        return new Active(this, identity, context, entry);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PendingUnload Deactivate(IActivePayload active)
    {
        var running = (Active)active;
        var context = running.Context!;
        Stopped.Add(running.Identity.Label);
        // The payload is stopped: nothing of this side holds its objects any longer.
        running.Context = null;
        running.Entry = null;
        return new PendingUnload(context.Name, context.Unload, () => { }, clock);
    }

    private sealed class Active(AssemblyPayloadRuntime runtime, RunningPayload identity, PayloadLoadContext context, object? entry) : IActivePayload
    {
        public RunningPayload Identity { get; } = identity;
        public bool IsIdle => !runtime.Busy;
        public PayloadLoadContext? Context { get; set; } = context;
        public object? Entry { get; set; } = entry;
    }

    /// <summary>A real assembly to ship as a payload: this build's own Update assembly.</summary>
    public static byte[] EntryAssemblyBytes() =>
        File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, EntryAssembly + ".dll"));
}
