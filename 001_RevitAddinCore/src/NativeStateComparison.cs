using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RevitAddin.Core;

/// <summary>
/// Compares Revit snapshot JSON.
/// </summary>
public static class NativeStateComparison
{
    /// <summary>
    /// Field name whose numeric values, and those nested below it, are compared to within
    /// <see cref="RoundOffFeet"/>.
    /// </summary>
    public const string WithinRoundOff = "withinRoundOff";

    /// <summary>
    /// Field name whose value is a list of labelled rows. Rows present on both sides are paired by
    /// label and compared regardless of their order.
    /// </summary>
    public const string RowsOnBothSides = "rowsOnBothSides";

    /// <summary>
    /// Feet, magnitude, that a number may differ by when compared within round-off.
    /// </summary>
    public const double RoundOffFeet = 0.000000001;

    /// <summary>
    /// Views of the snapshot's level whose crop is recorded, whose datum presence agrees with their
    /// inside flag, and whose crop range containing <paramref name="targetFeet"/> disagrees with
    /// that flag. Each view is returned with whether its crop range contains the elevation.
    /// </summary>
    public static IEnumerable<(string View, bool HiddenFromBelow)> SectionVisibilityChanges(
        string before, double targetFeet)
    {
        // The iterator is lazy, so parsing and any parse error happen on first enumeration, and
        // the document is disposed when enumeration ends.
        using var sections = JsonDocument.Parse(before);
        foreach (var view in sections.RootElement.GetProperty("level").GetProperty("views").EnumerateArray())
        {
            if (!view.TryGetProperty("crop", out var crop)) continue;
            var inside = view.GetProperty("inside").GetBoolean();
            var hasDatum = view.GetProperty("datum").ValueKind != JsonValueKind.Null;
            // Both ends are inclusive: with bottom 10 and top 20, a target of 20 crosses.
            var crosses = targetFeet >= crop.GetProperty("bottom").GetDouble()
                && targetFeet <= crop.GetProperty("top").GetDouble();
            if (hasDatum != inside || crosses == inside) continue;
            yield return (view.GetProperty("view").GetString()!, crosses);
        }
    }

    /// <summary>
    /// Whether two level snapshots are equal once their section view readings are reconciled.
    /// </summary>
    public static bool SameReElevatedLevel(string expected, string actual, IReadOnlyDictionary<string, string>? witnesses = null)
    {
        var (before, evidence) = ReElevatedLevelReadings(expected, actual, witnesses);
        // This is plain text equality, so property order and number spelling must still match
        // after reconciliation.
        return before == evidence;
    }

    /// <summary>
    /// The two snapshots with their cropped view rows reconciled: where both sides agree on whether a
    /// datum is present, the inside flag is dropped; otherwise a hidden row is filled from a matching
    /// visible witness, when one is given. Inputs that cannot be paired are returned unchanged.
    /// </summary>
    internal static (string Before, string Actual) ReElevatedLevelReadings(
        string expected,
        string actual,
        IReadOnlyDictionary<string, string>? witnesses)
    {
        // Only the expected text is searched for the flag. Without it, both texts are returned as
        // given.
        if (expected == actual || !expected.Contains("\"inside\":", StringComparison.Ordinal))
            return (expected, actual);
        var before = JsonNode.Parse(expected);
        var after = JsonNode.Parse(actual);
        if (before?["level"]?["views"] is not JsonArray beforeViews
            || after?["level"]?["views"] is not JsonArray afterViews || beforeViews.Count != afterViews.Count)
            return (expected, actual);
        for (var index = 0; index < beforeViews.Count; index++)
        {
            // A non-object row abandons the whole pass, and the original texts come back, so
            // inside flags already removed from earlier rows are discarded.
            if (beforeViews[index] is not JsonObject beforeRow || afterViews[index] is not JsonObject afterRow)
                return (expected, actual);
            // Rows uncropped on either side keep their inside flag and are still compared.
            if (beforeRow["crop"] is not JsonObject || afterRow["crop"] is not JsonObject) continue;
            // ContainsKey is needed because the indexer also yields null for a missing key. Only
            // an explicit null counts as no datum here.
            if (beforeRow.ContainsKey("datum") && afterRow.ContainsKey("datum")
                && (beforeRow["datum"] == null) == (afterRow["datum"] == null))
            {
                // Both sides agree on whether a datum is present: the inside flag is not compared.
                beforeRow.Remove("inside");
                afterRow.Remove("inside");
                continue;
            }

            // Without witnesses, a disagreeing row keeps its inside flag and the readings will
            // differ.
            if (witnesses is null) continue;
            if (Hidden(beforeRow) && Visible(afterRow)) FillFromWitness(beforeRow, witnesses);
            else if (Hidden(afterRow) && Visible(beforeRow)) FillFromWitness(afterRow, witnesses);
        }
        return (
            before.ToJsonString(),
            after.ToJsonString());
    }

    private static bool Hidden(JsonObject row) => (bool?)row["inside"] == false && row.ContainsKey("datum") && row["datum"] == null;

    private static bool Visible(JsonObject row) => (bool?)row["inside"] == true && row["datum"] is JsonObject;

    private static void FillFromWitness(JsonObject row, IReadOnlyDictionary<string, string> witnesses)
    {
        if ((string?)row["view"] is not { } view || !witnesses.TryGetValue(view, out var rendered)) return;
        // The witness must itself be visible and name the same view.
        if (JsonNode.Parse(rendered) is not JsonObject witness || !Visible(witness) || (string?)witness["view"] != view)
            return;
        // Crops are compared as serialized text, so the same values written in a different key
        // order do not match.
        if (row["crop"] is not JsonObject crop
            || crop.ToJsonString()
            != witness["crop"]?.ToJsonString())
            return;
        row["inside"] = true;
        // The datum is cloned because a node already attached to the witness cannot be given a
        // second parent.
        row["datum"] = witness["datum"]!.DeepClone();
    }

    public static bool Same(string expected, string actual)
    {
        if (expected == actual) return true;
        // The markers are searched only in the expected text, and anywhere in it. Without one, any
        // textual difference means unequal.
        if (!expected.Contains(WithinRoundOff, StringComparison.Ordinal)
            && !expected.Contains(RowsOnBothSides, StringComparison.Ordinal)) return false;

        using var before = JsonDocument.Parse(expected);
        using var after = JsonDocument.Parse(actual);
        return Same(before.RootElement, after.RootElement);
    }

    /// <summary>
    /// Equal with every number compared to within <see cref="RoundOffFeet"/>.
    /// </summary>
    public static bool SameWithinRoundOff(string expected, string actual)
    {
        if (expected == actual) return true;
        using var before = JsonDocument.Parse(expected);
        using var after = JsonDocument.Parse(actual);
        return Same(before.RootElement, after.RootElement, withinRoundOff: true);
    }

    /// <summary>
    /// Objects ignore property order, while arrays compare by position. Without the round-off flag
    /// numbers compare by raw text, so 1.0 and 1 differ. With it, 2.0000000005 and 2 are equal.
    /// </summary>
    public static bool Same(JsonElement before, JsonElement after, bool withinRoundOff = false)
    {
        if (before.ValueKind != after.ValueKind) return false;
        return before.ValueKind switch
        {
            JsonValueKind.Object => before.EnumerateObject().Count() == after.EnumerateObject().Count()
                && before.EnumerateObject().All(property =>
                    after.TryGetProperty(property.Name, out var other)
                    && SameProperty(property.Name, property.Value, other, withinRoundOff)),
            JsonValueKind.Array => before.GetArrayLength() == after.GetArrayLength()
                && before.EnumerateArray().Zip(after.EnumerateArray()).All(pair => Same(pair.First, pair.Second, withinRoundOff)),
            JsonValueKind.Number when withinRoundOff
                => Math.Abs(before.GetDouble() - after.GetDouble()) <= RoundOffFeet,
            _ => before.GetRawText() == after.GetRawText()
        };
    }

    internal static bool SameProperty(string name, JsonElement before, JsonElement after, bool withinRoundOff)
    {
        if (name == RowsOnBothSides && RowsShownOnBothSides(before, after) is { } rows)
            return rows.All(row => Same(row.Before, row.After, withinRoundOff));
        // Once a withinRoundOff field is entered, the tolerance stays on for everything beneath
        // it.
        return Same(before, after, withinRoundOff || name == WithinRoundOff);
    }

    /// <summary>
    /// The rows of two label lists that both sides show, paired by label. Null when either side is
    /// not a list of labelled rows or a label repeats.
    /// </summary>
    internal static (string Label, JsonElement Before, JsonElement After)[]? RowsShownOnBothSides(JsonElement before, JsonElement after)
    {
        if (LabeledRows(before) is not { } earlier || LabeledRows(after) is not { } later) return null;
        // Rows whose label appears on one side only are left out, so two lists sharing no label
        // compare equal.
        return earlier.Where(row => later.ContainsKey(row.Key))
            .Select(row => (row.Key, row.Value, later[row.Key])).ToArray();
    }

    private static Dictionary<string, JsonElement>? LabeledRows(JsonElement rows)
    {
        if (rows.ValueKind != JsonValueKind.Array) return null;
        var byLabel = new Dictionary<string, JsonElement>();
        foreach (var row in rows.EnumerateArray())
        {
            // One unlabelled row or one repeated label makes the whole list fall back to
            // positional comparison.
            if (RowLabel(row) is not { } label || !byLabel.TryAdd(label, row)) return null;
        }
        return byLabel;
    }

    internal static string? RowLabel(JsonElement row)
    {
        JsonElement label;
        // The first key present wins, in the order definition, schema, name, view.
        if (row.ValueKind != JsonValueKind.Object
            || !row.TryGetProperty("definition", out label) && !row.TryGetProperty("schema", out label)
            && !row.TryGetProperty("name", out label) && !row.TryGetProperty("view", out label)) return null;
        // String labels give their unquoted value and other kinds their raw text, so 5 and "5"
        // share a label.
        return label.ToString();
    }
}
