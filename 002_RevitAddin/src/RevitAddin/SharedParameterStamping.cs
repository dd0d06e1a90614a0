using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

// The one place a gateway value becomes a persisted shared/project parameter. The ACC publish writes
// catalog-provenance and review-status parameters AFTER the round trip has been replayed into the model;
// the upload apply writes the source-origin parameters into a staged or shadow copy. Keeping the LookupParameter/
// read-only/text/group-member guards here gave both callers the same missing-parameter tolerance (a model without
// fire-safety parameters still round-trips) and one place to audit a living-model write.
internal static class SharedParameterStamping
{
    /// <summary>
    /// Static, so every element stamped in this process shares it. A given document, parameter and
    /// category pair is warned about only once.
    /// </summary>
    private static readonly ParameterBindingGapReports BindingGaps = new();

    public static bool SetDouble(Element element, string name, double value)
    {
        var parameter = element.LookupParameter(name);
        // Equality is exact, so a value that differs only by floating-point rounding still counts
        // as a change and is written.
        return parameter is not null && !parameter.IsReadOnly
            && parameter.StorageType == StorageType.Double
            && ((parameter.HasValue && parameter.AsDouble() == value) || (MayChange(element, parameter) && parameter.Set(value)));
    }

    // A group instance shares one parameter copy with every other member. InternalDefinition.VariesAcrossGroups
    // tells whether a value change there belongs to the one element or to the whole group, so it is the
    // working-model guard for a write on a group member.
    internal static bool MayChange(Element element, Parameter parameter) =>
        element.GroupId == ElementId.InvalidElementId
        || (parameter.Definition is InternalDefinition definition && definition.VariesAcrossGroups);

    internal static bool SetInteger(Element element, Parameter? parameter, int value) =>
        parameter is not null && !parameter.IsReadOnly && parameter.StorageType == StorageType.Integer
        && ((parameter.HasValue && parameter.AsInteger() == value) || (MayChange(element, parameter) && parameter.Set(value)));

    /// <summary>
    /// Any non-null Text wins, including an empty string. Number is used only when Text is null.
    /// </summary>
    public static bool Write(Element element, StampWrite write) => write.Text is { } text
        ? SetString(element, write.ParameterName, text)
        : SetDouble(element, write.ParameterName, write.Number);

    public static StampParameterReading? Read(Element element, string name, StorageType storage)
    {
        var parameter = element.LookupParameter(name);
        if (parameter is null || parameter.StorageType != storage)
        {
            return null;
        }
        // A parameter with no value reads as a null Number rather than zero.
        return storage == StorageType.String
            ? new StampParameterReading(!parameter.IsReadOnly, parameter.AsString())
            : new StampParameterReading(!parameter.IsReadOnly, Number: parameter.HasValue ? parameter.AsDouble() : null);
    }

    // Writes text to a text shared parameter that may already hold the same value, without the write
    // itself becoming a model edit: a value that is already in place is reported as taken and
    // Parameter.Set is not called at all.
    //
    // False means the parameter is absent (a model without the parameter still round trips), or it is
    // read-only, is not text, or is on a member of a model group whose value does not vary across groups.
    public static bool SetString(Element element, string name, string value) =>
        element.LookupParameter(name) is { } parameter && SetText(element, parameter, value);

    /// <summary>
    /// A null string counts as empty here, but only when HasValue is true. So writing "" to a
    /// parameter that has no value still calls Set. The equality test runs before MayChange, so a
    /// group member that already holds the value reports true even though it could not change.
    /// </summary>
    internal static bool SetText(Element element, Parameter? parameter, string value) =>
        parameter is not null && !parameter.IsReadOnly && parameter.StorageType == StorageType.String
        && ((parameter.HasValue && (parameter.AsString() ?? string.Empty) == value) || (MayChange(element, parameter) && parameter.Set(value)));

    // Forward apply stamps source provenance parameters. Unlike SetString, an empty value clears a present
    // parameter that still holds text; a parameter that is absent or already empty is left alone.
    public static bool StampOrClear(Element element, string name, string value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            return SetString(element, name, value);
        }
        // Returns false when there is nothing to clear (absent, null or empty), not just when the
        // clear fails.
        return !string.IsNullOrEmpty(element.LookupParameter(name)?.AsString()) && SetString(element, name, string.Empty);
    }

    // Warns for a source value that would otherwise be dropped — the parameter is missing, read-only, not text, or
    // cannot change on a working-model group member — making an accepted drop visible in the logs.
    public static void SetStringOrWarn(Element element, string name, string value, string sourceName, string consequence, ILogger log)
    {
        if (element.LookupParameter(name) is null)
        {
            // The parameter is missing from the document, not from the element: bind it to the category (Manage
            // > Shared Parameters) and this stops happening. Said once per category, then again only for a
            // different category, so the log carries what is needed without one line per element.
            var category = element.Category?.Name ?? "(no category)";
            // The key includes the document, so each open document gets its own first warning for
            // a category.
            if (BindingGaps.IsFirst(RevitDocumentKeys.KeyFor(element.Document, log), name, category))
            {
                log.Warning("forward apply: {Param} is not bound to category {Category} in this document, so {Name} ({Id}) and every later {Category} element go without it; {Consequence}. Logged once per category",
                    name, category, sourceName, element.Id.Value, category, consequence);
            }
            return;
        }
        // The parameter exists here, so a false result means read-only, not text, or blocked by
        // MayChange.
        if (!SetString(element, name, value))
        {
            log.Warning("forward apply: {Param} did not take {Value} on {Name} ({Id}) — parameter read-only, not text, or on a model group member; {Consequence}",
                name, value, sourceName, element.Id.Value, consequence);
        }
    }

    public static bool SetBool(Element element, string name, bool value)
    {
        var parameter = element.LookupParameter(name);
        // Yes/no parameters are stored as integers, so the value goes through the integer path
        // with the same no-op and group rules.
        return parameter is not null && SetInteger(element, parameter, RevitBooleanEncoding.ToParameterInteger(value));
    }

    public static bool SetInt(Element element, string name, int value)
    {
        var parameter = element.LookupParameter(name);
        return parameter is not null && SetInteger(element, parameter, value);
    }
}
