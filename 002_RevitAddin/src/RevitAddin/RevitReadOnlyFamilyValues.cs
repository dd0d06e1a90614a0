using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>The captured values of a family instance's read-only shared parameters, used to recognise
/// instances of the same family that carry exactly the same values.</summary>
internal sealed class RevitReadOnlyFamilyValues
{
    private readonly Document _document;
    private readonly string _originalUid;
    private readonly ElementId _familyId;
    private readonly Dictionary<Guid, CarryOverValue> _values;

    private RevitReadOnlyFamilyValues(FamilyInstance original,
        Dictionary<Guid, CarryOverValue> values)
    {
        _document = original.Document;
        _originalUid = original.UniqueId;
        _familyId = original.Symbol.Family.Id;
        _values = values;
    }

    /// <summary>Null when the original is not a family instance, when any read-only shared parameter does not
    /// qualify, refers to a removed element or repeats a GUID, or when no read-only shared parameter outside
    /// the integration parameters has a value.</summary>
    internal static RevitReadOnlyFamilyValues? Capture(Element original, IReadOnlySet<long> removedIds)
    {
        // Any element other than a family instance yields no capture, so callers need not check
        // the type first.
        if (original is not FamilyInstance instance) return null;
        var values = new Dictionary<Guid, CarryOverValue>();
        bool anyForeignValue = false;
        foreach (Parameter p in instance.Parameters)
        {
            if (!p.IsReadOnly || !p.IsShared) continue;
            // Integration parameters are captured and must qualify like any other, but their
            // values alone never make a capture worthwhile.
            anyForeignValue |= p.HasValue && !RevitIfcPsetParameters.IsIntegrationParameter(p);
            // One unqualified parameter rejects the whole capture instead of being skipped, so a
            // later match can never ignore a value the original carries.
            if (!Qualifies(p)) return null;
            CarryOverValue value = RevitCarryOver.Capture(p);
            // A value that points at a removed element could never be reproduced, so the capture
            // is refused.
            if (value.ElementIdValue is long id && removedIds.Contains(id)) return null;
            // A repeated GUID would make lookup by GUID ambiguous, so the capture is refused.
            if (!values.TryAdd(p.GUID, value)) return null;
        }
        if (!anyForeignValue) return null;
        return new RevitReadOnlyFamilyValues(instance, values);
    }

    /// <summary>
    /// Read-only and shared are checked again because candidate parameters are fetched by GUID
    /// alone in ReproducesValues.
    /// </summary>
    private static bool Qualifies(Parameter p) =>
        p.IsReadOnly && p.IsShared && p.GUID != Guid.Empty
        && !RevitReplacementProtection.HasGlobalAssociation(p)
        && p.StorageType is StorageType.ElementId or StorageType.Integer or StorageType.Double or StorageType.String
        // a double that has a value must be finite
        && (p.StorageType != StorageType.Double || !p.HasValue || double.IsFinite(p.AsDouble()));

    /// <summary>True while <paramref name="original"/> still has the captured UniqueId and carries the
    /// captured values.</summary>
    internal bool StillOnOriginal(Element original) =>
        original.UniqueId == _originalUid && Matches(original);

    /// <summary>True when the parameter is shared and one of the captured values.</summary>
    internal bool Includes(Parameter p) => p.IsShared && _values.ContainsKey(p.GUID);

    /// <summary>True when <paramref name="candidate"/> is an instance of the same family in the same document
    /// and carries exactly the captured shared values.</summary>
    internal bool Matches(Element? candidate) =>
        candidate is FamilyInstance instance
        && instance.Document.Equals(_document) && instance.Symbol.Family.Id == _familyId
        && ReproducesValues(instance);

    /// <summary>True when the instance carries no global association itself and still reads every captured
    /// shared parameter to the captured value.</summary>
    internal bool ReproducesValues(FamilyInstance instance)
    {
        // A global association on any parameter rejects the candidate, even on a parameter that
        // was not captured.
        if (instance.Parameters.Cast<Parameter>().Any(RevitReplacementProtection.HasGlobalAssociation))
            return false;
        // Only captured GUIDs are compared; extra shared parameters on the candidate do not
        // prevent a match.
        foreach (var (guid, expected) in _values)
        {
            Parameter? p = instance.get_Parameter(guid);
            if (p is null || !Qualifies(p) || RevitCarryOver.Capture(p) != expected)
                return false;
        }
        return true;
    }
}
