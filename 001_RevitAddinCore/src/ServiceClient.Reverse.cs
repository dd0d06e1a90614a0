using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>The reverse path's calls: a person's edits posted to the session as one event.</summary>
public sealed partial class ServiceClient
{
    /// <summary>
    /// Prepares a human edit for the background sender: the event (a batch carries the base hash
    /// and source project it was read against) is serialized now, so a batch that cannot be sent
    /// fails here, before anything is held. Each attempt POSTs it to sessions/{id}/events under
    /// the operation id when one is given; a delivered answer is read as the batch's reply
    /// (<paramref name="posted"/>), and the sender's conclusion reaches <paramref name="settled"/>
    /// with the reply's model receipt — a delivered edit the service applied concludes as Applied.
    /// </summary>
    public SendItem PrepareHumanEdit<TEvent>(
        string sessionId,
        string sessionToken,
        TEvent humanEdit,
        string? baseHash,
        string? sourceProjectId,
        string description,
        bool recoverableBySweep,
        IReadOnlyList<string>? elementKeys,
        Action<HumanEditReply>? posted,
        Action<HumanEditConclusion>? settled,
        string? operationId = null)
        where TEvent : IEvent
    {
        ArgumentException.ThrowIfNullOrEmpty(sessionId);
        ArgumentException.ThrowIfNullOrEmpty(sessionToken);
        ArgumentNullException.ThrowIfNull(humanEdit);
        IEvent sent = humanEdit is HumanEditBatchEvent batch
            ? batch with
            {
                BaseHash = string.IsNullOrEmpty(baseHash) ? batch.BaseHash : baseHash,
                SourceProjectId = string.IsNullOrEmpty(sourceProjectId) ? batch.SourceProjectId : sourceProjectId,
            }
            : humanEdit;
        var body = JsonSerializer.Serialize(new EventIn { Event = sent });
        // The last delivered answer, read by the conclusion that follows it.
        HumanEditReply? reply = null;
        ModelReceipt? receipt = null;

        async Task<SendResult> SendAsync(CancellationToken ct)
        {
            using var request = Request(HttpMethod.Post, $"sessions/{Escape(sessionId)}/events", sessionToken);
            if (!string.IsNullOrEmpty(operationId))
                request.Headers.TryAddWithoutValidation("Idempotency-Key", operationId);
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            var result = await SendResult.OfResponseAsync(response, ct).ConfigureAwait(false);
            if (result.Outcome != SendOutcome.Delivered) return result;
            var answer = await ReadAnswerAsync(response, ct).ConfigureAwait(false);
            reply = HumanEditReply.Of((int)response.StatusCode, answer);
            receipt = ReceiptOf(answer);
            posted?.Invoke(reply);
            return result;
        }

        return new SendItem(
            SendPriority.Human,
            description,
            SendAsync,
            RecoveredByReconcileSweep: recoverableBySweep,
            ElementKeys: elementKeys,
            Concluded: settled is null ? null : conclusion => settled(new HumanEditConclusion(
                conclusion == SendConclusion.Delivered && reply?.Applied?.Applied != false
                    ? SendConclusion.Applied
                    : conclusion,
                receipt!,
                reply?.Applied)),
            CurrentOperationId: operationId is null ? null : () => operationId);
    }

    private static async Task<JsonObject?> ReadAnswerAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            return JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static ModelReceipt? ReceiptOf(JsonObject? answer)
    {
        if (answer?["receipt"] is not JsonObject receipt) return null;
        try
        {
            return receipt.Deserialize<ModelReceipt>();
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
