namespace RevitAddin.Core;

/// <summary>
/// Serialises the add→remove swap that keeps the host's widget-config script in the
/// WebView2 content-script slot, so a config rebuild never removes the slot bare.
/// Headless, so the ordering invariant is testable without the Revit API.
/// </summary>
/// <remarks>
/// <para>
/// The swap can be requested again while one is still running. Adding the
/// replacement before removing the old script holds one script in the slot at all
/// times, so no document ever reads the slot bare.
/// </para>
/// </remarks>
public sealed class HostConfigRegistration
{
    /// <summary>The running registration task. It faults when the add of the newest request fails.</summary>
    private Task _drain = Task.CompletedTask;

    /// <summary>
    /// The newest requested state. Replaced on <em>every</em> call, so the drain
    /// always works toward the latest script.
    /// </summary>
    private Request? _wanted;

    /// <summary>The script currently in the slot; the drain owns updating it.</summary>
    private string? _installedScript;

    /// <summary>The id of the entry the slot currently holds.</summary>
    private string? _scriptId;
    private bool _draining;

    /// <summary>
    /// Asks for the slot to hold <paramref name="script"/>; the returned task
    /// settles once the drain has run out. A fault surfaces only while the
    /// caller's own request is still the newest.
    /// </summary>
    /// <remarks>
    /// The drain runs <em>detached</em> and is never owned by a caller; it returns
    /// to an idle state on its own and a later call restarts it.
    /// </remarks>
    public Task UpdateAsync(
        string script, Func<string, Task<string>> add, Action<string> remove)
    {
        // The running drain already targets this script. The caller joins without a request of its
        // own, so _wanted and the earlier caller's ownership of any fault stay unchanged.
        if (_draining && _wanted is { } held && held.Script == script)
            return WaitAsync(null);

        var request = new Request(script, add, remove);
        // Replaced before the idle check, so a later drain never works toward an older script.
        _wanted = request;

        // When the drain is idle and the slot already holds this script, there is nothing to add.
        if (script == _installedScript && !_draining)
            return Task.CompletedTask;

        var owned = _wanted;
        // Only one drain runs at a time. A call made during a drain only retargets _wanted and
        // waits on the shared task.
        if (!_draining)
        {
            // Set before DrainAsync starts. Its finally can run synchronously, for example when
            // Add completes at once, and it must be able to clear the flag.
            _draining = true;
            _drain = DrainAsync();
        }

        return WaitAsync(owned);
    }

    /// <summary>
    /// Brings the slot to <see cref="_wanted"/> via add-then-remove, re-reading the
    /// target after every await. A failed add of a superseded request is skipped and
    /// the loop moves on to the newest one; a failed add of the newest request ends
    /// the drain with that fault, which waiters observe through <see cref="WaitAsync"/>.
    /// </summary>
    private async Task DrainAsync()
    {
        try
        {
            while (true)
            {
                var request = _wanted;
                if (request is null || request.Script == _installedScript) break;

                string addedId;
                try
                {
                    // Resumes on the captured synchronization context, because these fields are
                    // read and written without locks.
                    addedId = await request.Add(request.Script).ConfigureAwait(true);
                }
                catch when (!ReferenceEquals(request, _wanted))
                {
                    // Superseded while adding; the old script is still in the slot,
                    // so go on with the newest request.
                    continue;
                }

                // The old entry is removed only after the new one has been added, so the slot is
                // never empty. The first install has no previous id.
                var previousId = _scriptId;
                if (previousId is not null) request.Remove(previousId);
                _scriptId = addedId;
                _installedScript = request.Script;
            }
        }
        finally
        {
            // Cleared even on fault, so the next UpdateAsync starts a fresh drain.
            _draining = false;
        }
    }

    /// <summary>
    /// Waits out the shared <see cref="_drain"/>. A fault surfaces only to the caller
    /// whose own request is still the newest; a caller without a request of its own,
    /// or whose request was superseded, completes quietly.
    /// </summary>
    private async Task WaitAsync(Request? owned)
    {
        try
        {
            await _drain.ConfigureAwait(true);
        }
        // A caller whose template was superseded ignores its strangers'
        // failure; a caller whose template won surfaces it.
        catch when (owned is null || !ReferenceEquals(owned, _wanted))
        {
        }
    }

    /// <summary>
    /// One pending install, with the <see cref="Request.Add"/>/<see cref="Request.Remove"/>
    /// delegates that put it into and take the previous entry out of the slot.
    /// </summary>
    private sealed record Request(
        string Script, Func<string, Task<string>> Add, Action<string> Remove);
}
