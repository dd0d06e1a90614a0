using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Reading for and writing of per-field authority stamps: small text
/// parameters on an element recording which design line a moved field
/// came from, so the next reader of that element sees the moved value
/// is deliberate rather than drift.
///
/// The stamps ride the element's own parameters, written only when present
/// and settable. A refused plan or a declined write is reported as
/// unwritable for the element.
/// </summary>
internal static class RevitEvidenceStamps
{
    /// <summary>
    /// The element's stamp values, read back; null when there is no plan,
    /// the plan refuses, or any stamp's parameter is absent or not text.
    /// </summary>
    internal static EquatableArray<EvidenceStamp>? Read(
        Element element,
        EvidenceStampPlan? plan)
    {
        // A refused plan reads back as null, the same as having no plan.
        if (plan is null || plan.Refusal is not null) return null;
        var stamps = new List<EvidenceStamp>();
        foreach (EvidenceStamp stamp in plan.Stamps)
        {
            Parameter? parameter = element.LookupParameter(stamp.Parameter);
            // One missing or non-text stamp parameter voids the whole read, so callers never
            // compare against a partial set.
            if (parameter is null || parameter.StorageType != StorageType.String)
                return null;
            // A null stored string reads as empty, the same way Holds treats an empty value.
            stamps.Add(stamp with { Text = parameter.AsString() ?? string.Empty });
        }
        return new EquatableArray<EvidenceStamp>(stamps);
    }

    /// <summary>
    /// Stamps the element's parameters from the plan. When the plan refuses,
    /// its cleared fields are reported and the refusal is reported as
    /// unwritable; when any write is declined, the declined parameters are
    /// reported as unwritable. Holding an already-matching value is a success.
    /// </summary>
    internal static bool Write(
        Element element,
        EvidenceStampPlan? plan,
        string sourceName,
        IInapplicableIntentSink? findings)
    {
        string? refusal = plan?.Refusal;
        if (refusal is not null)
        {
            // On refusal the plan's cleared fields are still reported clean first. The refusal
            // itself is then reported as unwritable.
            Clear(plan!, sourceName, findings);
            findings?.Report(plan!.Unwritable(sourceName, refusal));
            return false;
        }

        // Every stamp is attempted, because Holds writes as a side effect. All declined parameters
        // are collected instead of stopping at the first.
        string[] declined = [..plan!.Stamps
            .Where(stamp => !Holds(element, stamp))
            .Select(stamp => stamp.Parameter)];
        if (declined.Length > 0)
        {
            findings?.Report(plan.Unwritable(sourceName,
                $"Revit did not take {string.Join(", ", declined)} on this " +
                $"{element.Category?.Name ?? "element"}: the parameter is " +
                $"missing, read-only, or the element is in a group"));
            return false;
        }
        // Cleared fields are reported clean only once every stamp holds.
        Clear(plan, sourceName, findings);
        return true;
    }

    /// <summary>
    /// Reports each field the plan clears as clean for the source.
    /// </summary>
    internal static void Clear(
        EvidenceStampPlan plan,
        string sourceName,
        IInapplicableIntentSink? findings)
    {
        foreach (string field in EvidencePsetStamps.FieldsClearedBy(plan))
            findings?.ReportClean(sourceName, field);
    }

    /// <summary>
    /// Writes the plan's stamps in one sub-transaction, rolled back when the
    /// write does not succeed.
    /// </summary>
    internal static void WriteWhole(
        Document doc,
        Element element,
        EvidenceStampPlan plan,
        string sourceName,
        IInapplicableIntentSink? findings)
    {
        using SubTransaction tx = RevitDocumentWriteGuard.NewSubTransaction(doc);
        tx.Start();
        // Committing only on success means a partially written set of stamps is rolled back as a
        // whole.
        if (Write(element, plan, sourceName, findings)) tx.Commit();
        else tx.RollBack();
    }

    /// <summary>
    /// A stamp holds when its parameter exists and either the stamp and the
    /// stored value are both empty or the stamp's text is set on it.
    /// </summary>
    private static bool Holds(Element element, EvidenceStamp stamp)
    {
        Parameter? parameter = element.LookupParameter(stamp.Parameter);
        return parameter is not null &&
            ((stamp.Text.Length == 0 && string.IsNullOrEmpty(parameter.AsString())) ||
                SharedParameterStamping.SetText(element, parameter, stamp.Text));
    }
}
