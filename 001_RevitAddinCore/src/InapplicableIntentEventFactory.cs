using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// Builds the wire <see cref="InapplicableIntentEvent"/> from a drained,
/// transaction-committed <see cref="InapplicableIntentBatch"/>: each
/// intent's kebab-stem <see cref="InapplicableIntent.Reason"/> is
/// promoted to its snake-case <see cref="InapplicableIntentItem.Cause"/>
/// (the [wire schema](../../../docs/inapplicable_intents.md#wire-schema)
/// and ADR 0005), and the <see cref="ListInapplicableIntentSink"/>'s own drain
/// cursor rides the payload so the listener can advance it truthfully.
/// </summary>
public static class InapplicableIntentEventFactory
{
	/// <summary>
	/// Promotes an intent's optional recovery token to its mirrored wire
	/// vocabulary member - exhaustive over the two wire remediation
	/// tokens (the [wire schema](../../../docs/inapplicable_intents.md#wire-schema)),
	/// token-for-token, so a schema write stays one line per action; a
	/// missing token stays absent, and any other token is a programming
	/// error in how the batch was built.
	/// </summary>
	private static InapplicableIntentItemRemediation? WireRemediation(string remediation) =>
		remediation switch
		{
			null => null,
			"pick_library_family" => InapplicableIntentItemRemediation.PickLibraryFamily,
			"host_refused_write" => InapplicableIntentItemRemediation.HostRefusedWrite,
			_ => throw new ArgumentOutOfRangeException(nameof(remediation), remediation, "not a wire remediation token"),
		};

	/// <summary>
	/// Promotes an intent's kebab-stem <c>Reason</c> to its wire
	/// <see cref="InapplicableIntentItem.Cause"/> (ADR 0005), exhaustive
	/// over the wire vocabulary (not the producer's): every producer
	/// reason reaching here already passed
	/// <see cref="InapplicableIntentBatch.ReasonStems"/>, so an
	/// out-of-vocabulary token is a programming error in how the batch
	/// was built.
	/// </summary>
	private static InapplicableIntentItemCause WireCause(string cause) =>
		cause switch
		{
			"dependency" => InapplicableIntentItemCause.Dependency,
			"refused_by_revit" => InapplicableIntentItemCause.RefusedByRevit,
			"missing_family" => InapplicableIntentItemCause.MissingFamily,
			"host_setup" => InapplicableIntentItemCause.HostSetup,
			"kept_human_value" => InapplicableIntentItemCause.KeptHumanValue,
			"capability_gap" => InapplicableIntentItemCause.CapabilityGap,
			"not_applied" => InapplicableIntentItemCause.NotApplied,
			_ => throw new ArgumentOutOfRangeException(nameof(cause), cause, "not a wire cause token"),
		};

	/// <summary>
	/// Assembles the wire event: one <see cref="InapplicableIntentItem"/> per
	/// intent (kebab-stem reason promoted to its snake-case cause, ADR 0005),
	/// stamped <c>actor: "automation"</c> and
	/// <c>reason: "forward_apply"</c> (the schema's required envelope
	/// fields - the listener's echo-loop guard keys on the actor).
	/// </summary>
	public static InapplicableIntentEvent Build(InapplicableIntentBatch batch)
	{
		// A null batch throws here, before any item is built.
		ArgumentNullException.ThrowIfNull(batch);

		// Sized to the intent count: exactly one item per intent, in batch order. An empty batch
		// still yields an event carrying the batch's Cleared value.
		var items = new List<InapplicableIntentItem>(batch.InapplicableIntents.Count);
		foreach (var intent in batch.InapplicableIntents)
		{
			// An unknown remediation or cause token throws ArgumentOutOfRangeException, so one bad
			// intent aborts the whole build and no partial event is returned. Kind is "host_setup"
			// only when Missing is set and is absent otherwise; the cause token is read from Cause
			// while Reason passes through unchanged; a null ActualValue stays null instead of
			// becoming a JSON element.
			items.Add(new InapplicableIntentItem
			{
				Element = intent.Element,
				Field = intent.Field,
				Requested = intent.Requested,
				Actual = intent.Actual,
				ActualValue = intent.ActualValue is { } actualValue
					? System.Text.Json.JsonSerializer.SerializeToElement(actualValue)
					: null,
				// The producer-classified recovery link and the cleanup-only
				// Missing family, both pure passthroughs for the host's
				// LinkingFailed / stale-demand Inbox entries (runtime-evidence.md).
				Remediation = WireRemediation(intent.Remediation),
				Kind = intent.Missing is null ? null : "host_setup",
				Missing = intent.Missing,
				Reason = intent.Reason,
				Cause = WireCause(intent.Cause),
				Severity = intent.Severity,
			});
		}

		// Actor and Reason are fixed literals on every event, whatever the batch holds.
		return new InapplicableIntentEvent
		{
			Actor = "automation",
			Reason = "forward_apply",
			Payload = new InapplicableIntentPayload
			{
				InapplicableIntents = items,
				Cleared = batch.Cleared,
			},
		};
	}
}
