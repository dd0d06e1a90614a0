namespace RevitAddin.Core;

public readonly record struct ModelGroupHeldOutMember(
    string Member,
    string InstanceName,
    string Category,
    ModelGroupHoldOutReason Reason);

/// <summary>
/// Publishes the model group's per-member hold-outs as actionable inapplicable
/// intents, rather than writing them only to the logs.
///
/// Every member is missed alike, whether the vocabulary legitimately excludes
/// the category or Revit itself declines to store the parameter there. Only the
/// advice the operator gets, and its confidence, differ between the two.
/// </summary>
/// <remarks>Construct one per connection. <see cref="Publish"/> reports every
/// held-out member and marks clean those reported before that are no longer
/// held out.</remarks>
public sealed class ModelGroupMemberHoldOuts
{
    public const string Field = "group_instance";

    private HashSet<string> _reported = new(StringComparer.Ordinal);

    public void Publish(IInapplicableIntentSink sink, IReadOnlyCollection<ModelGroupHeldOutMember> heldOut)
    {
        ArgumentNullException.ThrowIfNull(heldOut);
        // Duplicate member names collapse to one entry here, though each duplicate is still
        // reported below. The set is built before the sink check, so it advances even when the
        // sink is null.
        var current = new HashSet<string>(heldOut.Select(member => member.Member), StringComparer.Ordinal);
        if (sink is not null)
        {
            foreach (var member in heldOut)
            {
                sink.Report(Finding(member));
            }

            // Only names reported on an earlier call and absent now are marked clean. A member
            // that stays held out is reported again on every call.
            foreach (var cleared in _reported.Where(member => !current.Contains(member)))
            {
                sink.ReportClean(cleared, Field);
            }
        }

        // Replaced rather than merged, so a member is marked clean at most once after it leaves
        // the hold-outs. If it left during a call with a null sink, it is never marked clean.
        _reported = current;
    }

    /// <summary>
    /// The model changed (a different document, or a recovery undo), so nothing
    /// this connection reported can be assumed still true of it.
    /// </summary>
    public void Forget() => _reported = new(StringComparer.Ordinal);

    public static InapplicableIntent Finding(ModelGroupHeldOutMember member)
    {
        // The reason decides only the wording and the confidence. An unrecognised reason throws
        // rather than publishing a finding with no advice.
        var intent = member.Reason switch
        {
            ModelGroupHoldOutReason.UncoveredCategory => new InapplicableIntent(
                member.Member,
                Field,
                member.InstanceName,
                string.Empty,
                $"Revit cannot write {ModelGroupPlan.InstanceNameParameterName} on a {member.Category} element, " +
                $"so a schedule or view filter on the group instance name does not list this member of " +
                $"'{member.InstanceName}'. The member itself is in the model.",
                Severity: "low"),
            ModelGroupHoldOutReason.NoWritableCarrier => new InapplicableIntent(
                member.Member,
                Field,
                member.InstanceName,
                string.Empty,
                $"Revit refused {ModelGroupPlan.InstanceNameParameterName} on this {member.Category} " +
                $"element, so it does not carry the group instance name '{member.InstanceName}'. " +
                $"The member itself is in the model.",
                Severity: "high"),
            _ => throw new ArgumentOutOfRangeException(nameof(member), member.Reason, "Unknown hold-out reason."),
        };

        return intent;
    }
}
