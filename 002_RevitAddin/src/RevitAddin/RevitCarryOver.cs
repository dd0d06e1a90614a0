using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Snapshots a recreated element's non-derived human parameters (eligibility per
/// <see cref="RevitAddin.Core.CarryOverRule"/>), then writes them onto the rebuilt element.
/// </summary>
/// <remarks>
/// Parameter identity has three regimes: a built-in parameter is identified by its <c>BuiltInParameter</c> id, a
/// shared parameter by its Guid, and a project parameter by <see cref="Parameter.Id"/> rather than by name.
/// </remarks>
internal static class RevitCarryOver
{
    /// <summary>
    /// The parameters of <paramref name="element"/> that <paramref name="rule"/> would carry. Eligibility
    /// lives in <see cref="RevitAddin.Core.CarryOverRule.Carries"/>; this only reads the live element's facts.
    /// </summary>
    internal static CarryOverParams? Snapshot(Element element, CarryOverRule rule)
    {
        // Project parameters are recognised by their definition being bound in the document's
        // parameter bindings. The map is read once for the whole element.
        var projectParameters = element.Document.ParameterBindings;
        var values = element.Parameters.Cast<Parameter>()
            .Where(parameter => rule.Carries(FactsOf(parameter, projectParameters)))
            .Select(Capture)
            .ToList();
        // When no parameter is carryable, this returns null rather than an empty snapshot, so
        // callers have nothing to apply.
        return values.Count == 0 ? null : new CarryOverParams(values);
    }

    /// <summary>One Revit parameter's facts, reduced to the plain data the carry-over rule judges.</summary>
    internal static ParameterFacts FactsOf(Parameter parameter, BindingMap projectParameters) => new(
        BuiltInOf(parameter), parameter.Definition.Name, SharedGuidOf(parameter),
        projectParameters.Contains(parameter.Definition), parameter.IsReadOnly, parameter.HasValue)
    { IntegrationOwned = RevitIfcPsetParameters.IsIntegrationParameter(parameter) };

    /// <summary>
    /// Writes <paramref name="parameters"/> onto the Revit element <paramref name="elementId"/> in
    /// <paramref name="document"/>, in one fresh named transaction; returns whether the transaction committed and
    /// every value reads back (a failed/unmatched write leaves the element untouched and returns
    /// <see langword="false"/>). An empty request needs no transaction.
    /// </summary>
    internal static bool TryApply(Document document, long elementId, CarryOverParams parameters, ILogger log)
    {
        // Nothing to carry counts as success and opens no transaction, so an empty request never
        // touches the document.
        if (parameters.IsEmpty)
            return true;
        var element = document.GetElement(new ElementId(elementId));
        // An element id that no longer resolves is a failed carry-over, not a no-op.
        return element is not null && TryWriteAll(element, parameters, log);
    }

    /// <summary>Every carried value, written inside one transaction; rolls back on a non-committing status.</summary>
    private static bool TryWriteAll(Element element, CarryOverParams parameters, ILogger log)
    {
        try
        {
            using var transaction = RevitDocumentWriteGuard.NewTransaction(element.Document,
                FennoRaTransactionName.For(TransactionOp.Update, "Carry-Over Params"));
            // Failure handling is set after Start and before any Set. Failures raised by the
            // writes therefore go through SuppressApplyFailures, and their messages are cleared if
            // the transaction rolls back.
            transaction.Start();
            var failureOptions = transaction.GetFailureHandlingOptions();
            failureOptions.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures());
            failureOptions.SetClearAfterRollback(true);
            transaction.SetFailureHandlingOptions(failureOptions);
            var written = new List<string>();
            // Parameters are indexed once by id for the project-parameter lookup. ToDictionary
            // throws on a repeated id, and the catch turns that into false.
            var index = element.Parameters.Cast<Parameter>().ToDictionary(parameter => parameter.Id.Value);
            foreach (var value in parameters.Values)
            {
                // Returning here disposes the started transaction uncommitted, which rolls back
                // every value already written, so the carry-over is all or nothing.
                if (!TryWrite(element, value, index))
                    return false;
                written.Add(value.Name);
            }
            // Any status other than Committed, such as a rollback forced by failure handling,
            // reports failure.
            var committed = transaction.Commit() == TransactionStatus.Committed;
            log.Debug("forward apply: carried over human params [{Params}] to recreated element {Id} (committed={Committed})",
                string.Join(", ", written), element.Id.Value, committed);
            // A committed transaction can still fail to keep a written value — surface that as a write outcome,
            // never as a silent failure the caller could mistake for success.
            return committed && MatchesAll(element, parameters.Values);
        }
        catch (Exception ex)
        {
            // Any exception ends here, including one from Start or Commit. The using disposal has
            // already rolled back an uncommitted transaction before this handler runs.
            log.Warning(ex, "forward apply: carrying the person's parameters to rebuilt element {Id} failed", element.Id.Value);
            return false;
        }
    }

    /// <summary>
    /// Writes one snapshotted value, resolved by kind: Built in by <see cref="CarryOverValue.BuiltInParameter"/>,
    /// Shared by Guid, a project parameter by <see cref="CarryOverValue.ProjectParameterId"/>. A value already
    /// correct on the rebuilt element writes nothing, and a value that actually needs writing is verified by
    /// read-back, since `Set` itself can succeed without the value sticking.
    /// </summary>
    private static bool TryWrite(Element element, CarryOverValue value, IReadOnlyDictionary<long, Parameter> index)
    {
        var parameter = Find(element, value, index);
        if (parameter is null)
            return false;
        // An already-correct value succeeds before the read-only check, so a read-only parameter
        // that already holds the snapshot passes.
        if (Matches(parameter, value))
            return true;
        // A write is refused when the parameter is read-only, when the snapshot had no value
        // (there is no way to write "empty"), or when the storage type changed since the snapshot.
        if (parameter.IsReadOnly || !value.HasValue || !StorageMatches(parameter, value))
            return false;
        // Set can report success without the value sticking, so the result is read back.
        return WriteIfDifferent(parameter, value) && Matches(parameter, value);
    }

    /// <summary>
    /// Whether every carried value is found on the rebuilt element and reads back as snapshotted — the write-back
    /// verification. Reads only the element's live parameter values.
    /// </summary>
    internal static bool MatchesAll(Element element, IReadOnlyList<CarryOverValue> values)
    {
        // The index is rebuilt from the element as it stands after commit, not reused from before
        // the writes.
        var index = element.Parameters.Cast<Parameter>().ToDictionary(parameter => parameter.Id.Value);
        // Match Find's own order: BuiltInParameter -> Guid -> project-parameter Id (see Find below).
        return values.All(value =>
        {
            var parameter = Find(element, value, index);
            return parameter is not null && Matches(parameter, value);
        });
    }

    /// <summary>A snapshotted value's recorded <see cref="StorageType"/> still matches the rebuilt element's.</summary>
    private static bool StorageMatches(Parameter parameter, CarryOverValue value) =>
        value.Storage is null || value.Storage == parameter.StorageType.ToString();

    /// <summary>Whether <paramref name="parameter"/> already holds exactly <paramref name="value"/> (same storage, same read-back value).</summary>
    private static bool Matches(Parameter parameter, CarryOverValue value)
    {
        // Both sides without a value count as a match. A value on only one side never matches.
        if (!StorageMatches(parameter, value) || parameter.HasValue != value.HasValue)
            return false;
        if (!value.HasValue)
            return true;
        // Doubles match within 1e-9 internal units, e.g. a snapshot of 3.0 ft against a live
        // 3.0000000004 ft. A NaN or infinite snapshot, or any other storage type, never matches.
        return parameter.StorageType switch
        {
            StorageType.String => string.Equals(parameter.AsString(), value.Text, StringComparison.Ordinal),
            StorageType.ElementId => value.ElementIdValue is { } id && parameter.AsElementId().Value == id,
            StorageType.Integer => value.IntegerValue is { } integer && parameter.AsInteger() == integer,
            StorageType.Double => value.DoubleValue is { } number && double.IsFinite(number)
                && Math.Abs(parameter.AsDouble() - number) <= 1e-9,
            _ => false,
        };
    }

    /// <summary>The live parameter a snapshot identified, by its recorded identity (built in, shared, or project).</summary>
    private static Parameter? Find(Element element, CarryOverValue value, IReadOnlyDictionary<long, Parameter> index)
    {
        // Built-in parameters are identified by their BuiltInParameter id.
        if (value.BuiltInParameter is { } builtIn)
            return element.get_Parameter((BuiltInParameter)builtIn);
        // Shared parameters are identified by Guid.
        if (value.SharedGuid is { } guid)
            return element.get_Parameter(guid);
        // A project parameter is identified by its ElementId alone.
        return value.ProjectParameterId is { } id ? index.GetValueOrDefault(id) : null;
    }

    /// <summary>Writes a value to a parameter whose current content differs from it; reports whether the write happened.</summary>
    private static bool WriteIfDifferent(Parameter parameter, CarryOverValue value) => parameter.StorageType switch
    {
        StorageType.String => WriteText(parameter, value.Text),
        StorageType.ElementId => WriteElementId(parameter, value.ElementIdValue),
        StorageType.Integer => WriteInteger(parameter, value.IntegerValue),
        StorageType.Double => WriteDouble(parameter, value.DoubleValue),
        _ => false,
    };

    /// <summary>
    /// A null text is never written, so a string parameter cannot be cleared this way. Each writer
    /// returns false when the value already equals the target.
    /// </summary>
    private static bool WriteText(Parameter parameter, string? text) =>
        text is not null && parameter.AsString() != text && parameter.Set(text);

    private static bool WriteElementId(Parameter parameter, long? id)
    {
        if (id is not { } value || parameter.AsElementId().Value == value)
            return false;
        return parameter.Set(new ElementId(value));
    }

    private static bool WriteInteger(Parameter parameter, int? integer)
    {
        if (integer is not { } value || parameter.AsInteger() == value)
            return false;
        return parameter.Set(value);
    }

    private static bool WriteDouble(Parameter parameter, double? number)
    {
        // This is an exact comparison. TryWrite only reaches it after the 1e-9 tolerance check
        // failed, so the two values already differ.
        if (number is not { } value || parameter.AsDouble() == value)
            return false;
        return parameter.Set(value);
    }

    /// <summary>One snapshotted value, reduced to plain data: its identity plus whichever storage field it holds.</summary>
    internal static CarryOverValue Capture(Parameter parameter)
    {
        // Built-in parameters carry negative ids, so only a non-negative, non-shared id is
        // recorded as a project-parameter identity.
        var captured = new CarryOverValue(BuiltInIdOf(parameter), parameter.Definition.Name, SharedGuidOf(parameter), null, null, null, null)
        {
            ProjectParameterId = parameter.Id.Value >= 0 && !parameter.IsShared ? parameter.Id.Value : null,
            HasValue = parameter.HasValue,
            Storage = parameter.StorageType.ToString(),
        };
        // Without a value, only identity and storage are kept. TryWrite later accepts such a
        // snapshot only when the rebuilt parameter has no value either.
        if (!parameter.HasValue)
            return captured;
        // StorageType.None throws here, and Snapshot does not catch it, so the exception reaches
        // Snapshot's caller.
        return parameter.StorageType switch
        {
            StorageType.String => captured with { Text = parameter.AsString() },
            StorageType.ElementId => captured with { ElementIdValue = parameter.AsElementId().Value },
            StorageType.Integer => captured with { IntegerValue = parameter.AsInteger() },
            StorageType.Double => captured with { DoubleValue = parameter.AsDouble() },
            _ => throw new InvalidOperationException("A selected native parameter has unsupported storage."),
        };
    }

    /// <summary>The named built-in a parameter's <c>BuiltInParameter</c> id maps to — <see cref="CarryOverBuiltIn.None"/> when there is no id (a shared/project parameter), <see cref="CarryOverBuiltIn.Unmapped"/> for an unmapped native id.</summary>
    private static CarryOverBuiltIn BuiltInOf(Parameter parameter)
    {
        // None means "not built in", while Unmapped means built in but outside NamedBuiltIns. The
        // rule sees the difference.
        if (BuiltInIdOf(parameter) is not { } id)
            return CarryOverBuiltIn.NotBuiltIn;
        return NamedBuiltIns.TryGetValue((BuiltInParameter)id, out var named)
            ? named
            : CarryOverBuiltIn.Other;
    }

    /// <summary>The raw <c>BuiltInParameter</c> id, or <see langword="null"/> for a shared or project parameter (the intent's <c>BuiltInParameterId</c>).</summary>
    private static int? BuiltInIdOf(Parameter parameter)
    {
        // A non-internal definition, or an internal one whose id is INVALID, is not treated as
        // built in.
        if (parameter.Definition is not InternalDefinition internalDefinition || internalDefinition.BuiltInParameter == BuiltInParameter.INVALID)
            return null;
        return (int)internalDefinition.BuiltInParameter;
    }

    /// <summary>The shared parameter's Guid, or <see langword="null"/> for a built-in or project parameter (the intent's <c>SharedGuid</c>).</summary>
    private static Guid? SharedGuidOf(Parameter parameter) => parameter.IsShared ? parameter.GUID : null;

    /// <summary>Named <c>BuiltInParameter</c> values the carry-over rule refers to; anything else built-in carries as <see cref="CarryOverBuiltIn.Unmapped"/>.</summary>
    private static readonly Dictionary<BuiltInParameter, CarryOverBuiltIn> NamedBuiltIns = new()
    {
        [BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS] = CarryOverBuiltIn.Comments,
        [BuiltInParameter.ALL_MODEL_MARK] = CarryOverBuiltIn.Mark,
        [BuiltInParameter.PHASE_CREATED] = CarryOverBuiltIn.PhaseCreated,
        [BuiltInParameter.PHASE_DEMOLISHED] = CarryOverBuiltIn.PhaseDemolished,
        [BuiltInParameter.ALL_MODEL_TYPE_MARK] = CarryOverBuiltIn.Other,
    };
}
