using System.Text.Json;

namespace RevitAddin.Core;

/// <summary>
/// What the pane shows of the session's human model changes the service has not yet confirmed:
/// the sender's queued human edits (front first) and how many it retains for a resend; and the
/// check of one change against the service's receipt for it.
/// </summary>
public sealed class ModelRecoveryPresenter
{
    private readonly ServiceClient _client;
    private readonly BackgroundSender? _sender;

    public ModelRecoveryPresenter(ServiceClient client, BackgroundSender? sender)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _sender = sender;
    }

    /// <summary>The page's <c>pending_model_changes</c> message for <paramref name="sessionId"/>.</summary>
    public string SnapshotJson(string sessionId, string? message)
    {
        ArgumentException.ThrowIfNullOrEmpty(sessionId);
        var changes = (_sender?.Snapshot() ?? [])
            .Where(item => item.Priority == SendPriority.Human)
            .Select(item => new
            {
                operationId = item.CurrentOperationId?.Invoke(),
                description = item.Description,
                attempts = item.Attempts,
                resent = item.Resent,
            })
            .ToArray();
        return JsonSerializer.Serialize(new
        {
            type = "pending_model_changes",
            sessionId,
            changes,
            retained = _sender?.RetainedCount ?? 0,
            unsent = _sender?.HasUnsentHuman ?? false,
            message,
        });
    }

    /// <summary>
    /// Checks one change with the service: recovered when the service's receipt commits it (or
    /// finds it unchanged), rejected when the service refused it; a change the sender still holds
    /// for a resend, or one the service has no record of, stays unconfirmed (the returned sentence
    /// says which).
    /// </summary>
    public async Task<string> Check(string sessionId, string sessionToken, string? operationId)
    {
        if (string.IsNullOrEmpty(operationId))
            throw new InvalidOperationException("No pending change was named to check.");
        if (_sender?.WaitsForAResend(operationId) == true)
            return "This change is still waiting to be resent; it stays listed until the service confirms it.";
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var receipt = await _client.GetOperationReceiptAsync(sessionId, sessionToken, operationId, timeout.Token)
            .ConfigureAwait(false);
        return receipt?.Status switch
        {
            "committed" or "unchanged" => $"Recovered: the service holds this change (revision {receipt.ContentRevision}).",
            "rejected" or "refused" => "Rejected: the service refused this change; it was not applied.",
            null => "Saved receipt unconfirmed: the service has no record of this change yet.",
            var other => $"Saved receipt unconfirmed: the service answered '{other}'.",
        };
    }
}
