using System.Collections.Generic;

namespace RevitAddin.Core;

/// <summary>
/// One schedule template's classified categories and canonical settings.
/// </summary>
/// <param name="LoadClassifications">
/// The template's classified categories, in template order.
/// </param>
/// <param name="Settings">The template's canonical settings.</param>
public sealed record PanelScheduleTemplateReading(
    IReadOnlyList<long> LoadClassifications, string Settings)
{
    /// <summary>
    /// The reading's canonical JSON: the classification ids in template
    /// order and the settings nested as parsed JSON.
    /// </summary>
    public string State => new System.Text.Json.Nodes.JsonObject
    {
        ["loadClassifications"] = new System.Text.Json.Nodes.JsonArray(
            LoadClassifications.Select(id => System.Text.Json.Nodes.JsonValue.Create(id)).ToArray()),
        ["settings"] = System.Text.Json.Nodes.JsonNode.Parse(Settings),
    }.ToJsonString();
}

/// <summary>
/// The load's expected consequence: the load appends the new classification
/// ids — settings and every existing entry untouched — so the one acceptable
/// difference is the original list as a prefix followed by new ids only, each
/// once. Anything else is not the load's consequence.
/// </summary>
public static class PanelScheduleLoadClassifications
{
    /// <exception cref="ArgumentNullException">A parameter is null.</exception>
    public static bool ChangedOnlyByTheLoad(
        PanelScheduleTemplateReading before, PanelScheduleTemplateReading after,
        System.Collections.Generic.IReadOnlySet<long> newClassifications)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        ArgumentNullException.ThrowIfNull(newClassifications);
        // Settings are compared as exact strings, which relies on both readings being canonical.
        // An after list shorter than before yields fewer items from Take, fails SequenceEqual, and
        // so rejects any removal.
        if (before.Settings != after.Settings
            || !after.LoadClassifications.Take(before.LoadClassifications.Count)
                .SequenceEqual(before.LoadClassifications))
            return false;
        // Before [4,7] and after [4,7,9,12] with new {9,12} gives true. After [4,9,7] fails the
        // prefix check, and [4,7,9,9] fails the no-repeat check. An unchanged list leaves nothing
        // added, which counts as true.
        var added = after.LoadClassifications.Skip(before.LoadClassifications.Count).ToArray();
        // Every added id is one the load touched, none was already
        // classified, and none repeats.
        return added.All(id => newClassifications.Contains(id)
            && !before.LoadClassifications.Contains(id))
            && added.Distinct().Count() == added.Length;
    }
}
