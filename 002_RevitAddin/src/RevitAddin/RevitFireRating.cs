using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// The native edge for fire rating: reading the number of whichever carrier wins
/// (<see cref="FireRatingParameter.Read"/>) and writing the carrier, reporting a write the
/// host refuses instead of dropping it silently.
/// </summary>
internal static class RevitFireRating
{
    // The create edge's route — the caller transacts around the whole placement, so there is
    // no transaction here. Throws on a refused carrier write instead of answering false.
    internal static void ApplyRequired(Element element, IElementCommand command, IInapplicableIntentSink findings)
    {
        // On the create route a carrier that can't be written fails the placement instead of
        // answering false.
        if (!Apply(element, command, findings))
            throw new InvalidOperationException("The requested fire rating has no writable native carrier.");
    }

    /// The parameter's fire rating as a number, or null when it holds none.
    public static double? Read(Parameter? parameter) => parameter?.StorageType switch
    {
        StorageType.Double => parameter.HasValue ? parameter.AsDouble() : null,
        // A carrier text decodes to its hours; a text that won't decode isn't a number.
        StorageType.String => parameter.HasValue ? FireRatingCarrier.Decode(parameter.AsString()) : null,
        _ => null,
    };

    /// <summary>
    /// The element's fire rating as hours when the carrier reading is readable, otherwise null.
    /// </summary>
    public static double? ReadOf(Element element)
    {
        // Any state other than Readable answers null.
        var reading = FireRatingParameter.Read(element);
        return reading.State == FireRatingState.Hours ? reading.Hours : null;
    }

    public static bool Write(Element element, IElementCommand target, IInapplicableIntentSink findings)
    {
        using var txn = RevitDocumentWriteGuard.NewTransaction(
            element.Document,
            FennoRaTransactionName.For(TransactionOp.Update, "Fire Rating", target.SourceName));
        // A transaction that won't start answers false without touching the element.
        if (txn.Start() != TransactionStatus.Started)
            return false;
        // Commit is tried only when Apply succeeds. Otherwise the transaction is disposed
        // uncommitted and its changes roll back.
        return Apply(element, target, findings)
            && txn.Commit() == TransactionStatus.Committed;
    }

    // Inside the caller's transaction. A command without hours leaves the carrier alone.
    public static bool Apply(Element element, IElementCommand command, IInapplicableIntentSink findings)
    {
        // A command with no hours answers true and writes nothing.
        if (InstanceFireRating.HoursOf(command) is not { } hours)
            return true;
        var current = FireRatingParameter.ReadCarrier(element);
        // A Missing carrier that holds the hours answers true but is not reported clean.
        if (current.Holds(hours))
        {
            // The element was already right: nothing to write.
            if (current.State != FireRatingState.Missing)
                findings?.ReportClean(command.SourceName, "fire_rating_hours");
            return true;
        }
        if (FireRatingParameter.Stamp(element, hours))
        {
            // A true from Stamp is not trusted. The carrier is read again and must hold the hours.
            var after = FireRatingParameter.ReadCarrier(element);
            if (after.Holds(hours))
            {
                findings?.ReportClean(command.SourceName, "fire_rating_hours");
                return true;
            }
        }
        // A silent refusal would hide the failed write.
        findings?.Report(InstanceFireRating.CarrierWriteFailedFinding(command.SourceName, hours));
        return false;
    }

    /// <summary>
    /// The re-push edge. Where the host owns the value or its carrier can't be read, the
    /// host's value stands and the field is held; an unchanged value is no change; otherwise
    /// the carrier is written.
    /// </summary>
    public static UpdateResult Update(
        Element element, IElementCommand target, UpdateContext context, IInapplicableIntentSink findings)
    {
        var carrier = FireRatingParameter.Read(element);
        var verdict = ElementUpdatePlan.FireRatingVerdict(target, context, carrier);
        // Both verdicts keep the host's value and mark the field held. The hours are NaN when the
        // target carries none.
        if (verdict is FieldVerdict.HostBeats or FieldVerdict.HostUnreadable)
        {
            findings?.Report(InstanceFireRating.HostOwnsItFinding(
                target.SourceName, InstanceFireRating.HoursOf(target) ?? double.NaN, carrier));
            return new UpdateResult(UpdateOutcome.NoChange, HeldFields.FireRating);
        }
        if (verdict == FieldVerdict.Same)
        {
            // A value from a retired parameter, or a missing carrier, is not reported clean even
            // though nothing changes.
            if (!carrier.FromRetiredParameter && carrier.State != FireRatingState.Missing)
                findings?.ReportClean(target.SourceName, "fire_rating_hours");
            return UpdateOutcome.NoChange;
        }
        // Write opens and commits its own transaction.
        return Write(element, target, findings) ? UpdateOutcome.Written : UpdateOutcome.Error;
    }

    // The one reverse reader both extraction paths compose, so they never read different
    // values for one element.
    public static void ReadFields(
        Element element,
        string key,
        string? kind,
        List<ChangedField> fields,
        IElementCommand? lastWritten = null,
        IInapplicableIntentSink? findings = null)
    {
        // A null kind, or one with no field name, adds nothing.
        if (kind is null || FireRatingReverseRead.FieldNameFor(kind) is not { } name) return;
        if (FireRatingReverseRead.Field(key, name, FireRatingParameter.Read(element), lastWritten, findings, kind)
            is { } field)
            fields.Add(field);
    }
}
