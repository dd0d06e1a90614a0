using RevitAddin.Core;

namespace RevitAddin.Core;

/// <summary>
/// The in-apply no-clobber send: reads the <i>current</i> batch from
/// the per-portal <see cref="ListInapplicableIntentSink"/> (the caller's transport
/// batch may have coalesced/cleared while the request queues), ships it, and
/// restores it onto the sink on <b>any</b> outcome other than delivered
/// (including a thrown transport exception, so
/// nothing escapes), so a transient failure is not swallowed by <c>SendTracked</c>'s
/// void-discard; the APPLY result CONTINUES REGARDLESS (ADR 0007). Owns no
/// listener/transport: the send is injected as a delegate for testability and reuse
/// by the later surfaces. Pure (no Revit type), so ships in Core.
/// </summary>
public static class InapplicableIntentReportSend
{
	/// <param name="sink">The shared per-portal sink (the single truth).</param>
	/// <param name="batch">The caller's transport batch; only its cursor is consulted
	/// (the drain is the single draw of this mechanism).</param>
	/// <param name="post">The transport: ships a batch packaged into its event type.</param>
	/// <param name="cancellationToken">Propagates the caller's abort (worker->UI BLOCK).</param>
	public static async Task<SendResult> SendAsync(
		ListInapplicableIntentSink sink,
		InapplicableIntentBatch batch,
		Func<InapplicableIntentBatch, CancellationToken, Task<SendResult>> post,
		CancellationToken cancellationToken)
	{
		// These checks sit outside the try, so a null argument throws to the caller rather than
		// turning into a retry.
		ArgumentNullException.ThrowIfNull(sink);
		ArgumentNullException.ThrowIfNull(batch);
		ArgumentNullException.ThrowIfNull(post);

		SendResult result;
		try
		{
			var current = sink.CurrentBatch(batch);
			// Nothing to send counts as delivered, so the sink is not restored.
			if (current.IsEmpty)
			{
				return SendResult.Delivered;
			}

			result = await post(current, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			// Every exception, cancellation included, becomes a retry carrying its message.
			result = SendResult.Retry(ex.Message);
		}

		if (result.Outcome != SendOutcome.Delivered)
		{
			// The caller's batch, not the current one, is what gets put back.
			sink.Restore(batch);
		}

		return result;
	}
}
