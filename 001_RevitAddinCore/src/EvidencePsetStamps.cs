using System.Text.Json;

namespace RevitAddin.Core;

/// <summary>One Revit text parameter and the exact text it carries.</summary>
public readonly record struct EvidenceStamp(string Parameter, string Text);

/// <summary>
/// The text parameters one evidence pset's declared vocabulary holds, or the
/// reason it cannot be stamped. <see cref="Field" /> is the one name the
/// interchange fields table and the apply log both use.
/// </summary>
public sealed record EvidenceStampPlan(
    string Pset,
    EquatableArray<EvidenceStamp> Stamps,
    string Refusal = null)
{
    public string Field => FieldOf(Pset);

    /// <summary>
    /// For example, "property_sets.FennoRa_Damper". FieldsClearedBy builds the same string from
    /// pset names.
    /// </summary>
    public static string FieldOf(string pset) => "property_sets." + pset;

    public InapplicableIntent Unwritable(string element, string reason) => new(
        element,
        Field,
        "the declared " + Pset + " on its Revit parameters",
        "not written",
        reason,
        "high",
        null, null, null);
}

/// <summary>
/// The declared vocabularies hang on the categories the binding reads —
/// damper accessories, fire-alarm devices, duct systems, plumbing fixtures —
/// and each declared pset lands there. A family on a foreign category holding
/// a declared pset is refused, so the staging names what to correct.
/// </summary>
public static class EvidencePsetStamps
{
    /// <summary>The stamp or the refusal one occurrence's <paramref name="propertySets" /> earns.</summary>
    public static EvidenceStampPlan For(
        string category,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>> propertySets)
    {
        // When no pset is bound to this category, including an empty category, every declared
        // evidence pset counts as stray.
        var home = EvidencePsets.HomeOf(category);
        var stray = EvidencePsets.Definitions
            .Where(pset => pset.Name != home?.Name
                && (propertySets?.ContainsKey(pset.Name) ?? false))
            .ToArray();
        // The refusal is named after the first stray in Definitions order, lists all of them, and
        // carries no stamps.
        if (stray.Length > 0)
            return new EvidenceStampPlan(stray[0].Name, default,
                $"a {(category.Length > 0 ? category : "family with no category")} family carries"
                + $" no parameter for {string.Join(", ", stray.Select(stray => stray.Name))}:"
                + " each pset binds to its own category alone; "
                + $"re-categorize the family or {string.Join("; ", stray.Select(stray =>
                    "declare " + stray.Name + " " + WhereDeclared(stray.BindsOnlyTo!.Value)))}");
        // Returns null rather than an empty plan when the category has no home and nothing stray
        // is declared.
        if (home is not { } pset) return null;
        // A home pset that is not declared still yields a plan in which every property stamps
        // empty text.
        return Plan(pset, propertySets?.GetValueOrDefault(pset.Name));
    }

    private static string WhereDeclared(PsetBindingCategory category) =>
        category == PsetBindingCategory.DuctSystems
            ? "on the MepSystem its duct runs name"
            : "on a " + EvidencePsets.CategoryName(category) + " family";

    /// <summary>The pset fields an overwrite clears: every evidence pset's, bar a refused plan's own.</summary>
    public static IEnumerable<string> FieldsClearedBy(EvidenceStampPlan plan) =>
        EvidencePsets.Definitions.Select(pset => EvidenceStampPlan.FieldOf(pset.Name))
            .Where(field => plan is not { Refusal: not null } || field != plan.Field);

    /// <summary>One validated pset's stamp: every declared property the Revit parameter carries, set; an absent one cleared, never crashed.</summary>
    public static EvidenceStampPlan Plan(
        IfcUserDefinedPsets.PsetDefinition pset,
        IReadOnlyDictionary<string, JsonElement> declared)
    {
        var stamps = new List<EvidenceStamp>();
        var missing = new List<string>();
        foreach (var property in pset.Properties)
        {
            // An absent key renders empty text, which clears that parameter.
            var rendered = declared is not null && declared.TryGetValue(property.IfcName, out var value)
                ? TextOf(value, EvidencePsets.ValueOf(pset, property.IfcName))
                : string.Empty;
            // Null means the JSON kind does not match. For example, fire_rating_hours given as "2"
            // is refused, 2 renders "2", 1.5 renders "1.5", and JSON null renders empty text for
            // any kind.
            if (rendered is null) missing.Add(property.IfcName);
            else stamps.Add(new EvidenceStamp(property.RevitParameter, rendered));
        }
        // Keys the pset does not declare are refused too. They cannot overlap the names the loop
        // collects, so none is listed twice.
        missing.AddRange((declared?.Keys ?? Array.Empty<string>())
            .Where(key => !pset.Properties.Any(property => property.IfcName == key)));
        // Any miss refuses the whole plan with no partial stamps. Ordinal sorting keeps the
        // message independent of dictionary order.
        if (missing.Count > 0)
            return new EvidenceStampPlan(pset.Name, default,
                "no Revit parameter carries " + string.Join(", ",
                    missing.Order(StringComparer.Ordinal))
                    + " as declared: each must be a key of the pset holding the model's"
                    + " kind of value (text, a number, or true/false) or null");
        return new EvidenceStampPlan(pset.Name, new EquatableArray<EvidenceStamp>(stamps));
    }

    /// <summary>A declared value's exact text — strings verbatim, a number R-rendered, booleans as true/false — or none at the kind.</summary>
    private static string TextOf(JsonElement value, EvidenceValue kind)
        => (value.ValueKind, kind) switch
        {
            (JsonValueKind.String, EvidenceValue.Text) => value.GetString(),
            (JsonValueKind.Number, EvidenceValue.Number) =>
                value.GetDouble().ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            (JsonValueKind.True, EvidenceValue.YesNo) => "true",
            (JsonValueKind.False, EvidenceValue.YesNo) => "false",
            (JsonValueKind.Null, _) => string.Empty,
            _ => null,
        };
}
