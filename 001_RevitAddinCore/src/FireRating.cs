using System.Text.RegularExpressions;

namespace RevitAddin.Core;

/// <summary>
/// What the one carrier parameter says on one element, read once. The states are deliberately
/// distinct: Cleared is a recorded delete, Unreadable is a finding and not a delete, Absent is what
/// every element built before this parameter looks like and is not a delete either.
/// </summary>
public readonly record struct FireRatingReading(FireRatingState State, double Hours, string Text)
{
    /// <summary>
    /// Set only by WithLegacyValue, when the hours came from a retired carrier; reverse read then
    /// skips the clean report.
    /// </summary>
    public bool FromRetiredParameter { get; init; }

    /// <summary>
    /// Non-hour states carry NaN hours, so Hours means something only in the Hours state.
    /// </summary>
    public static FireRatingReading Absent { get; } = new(FireRatingState.Absent, double.NaN, string.Empty);
    public static FireRatingReading Cleared { get; } = new(FireRatingState.Cleared, double.NaN, string.Empty);
    public static FireRatingReading OfHours(double hours, string text) => new(FireRatingState.Hours, hours, text);
    public static FireRatingReading Unreadable(string text) => new(FireRatingState.Unreadable, double.NaN, text);

    /// <summary>Whether this reading is the state intent expects to find. Absent and Cleared both mean "no rating,
    /// as far as the intent says", so they both compare equal to NaN. An Unreadable reading is neither and never
    /// matches, because a value that cannot be read is not evidence the intent holds.</summary>
    public bool Holds(double hours) => double.IsNaN(hours) ? State == FireRatingState.Absent || State == FireRatingState.Cleared : State == FireRatingState.Hours && Hours == hours;
}

/// <summary>
/// The one place the hours-to-text format and the text-to-hours parse are defined. Forward writes text, reverse
/// parses text, so both go through here.
/// </summary>
public static partial class FireRatingCarrier
{
    public const string Parameter = "FennoRa_FireRating";
    public const string ClearText = "Not specified";
    public const string PropertyName = "FireRating";

    /// <summary>Carrier parameters made obsolete by the consolidation.</summary>
    public static IReadOnlyList<string> RetiredParameters { get; } =
    [
        "FennoRa_WallFireRating", "FennoRa_DoorFireRating", "FennoRa_Covering_FireRating",
        "FennoRa_FloorFireRating", "FennoRa_RoofFireRating", "FennoRa_ColumnFireRating",
        "FennoRa_BeamFireRating", "FennoRa_MemberFireRating"
    ];

    /// <summary>
    /// The IFC common property sets that carry FireRating, each with the IFC entity it belongs to.
    /// </summary>
    public static IReadOnlyList<(string Pset, string Ifc)> StandardPsets { get; } =
    [
        ("Pset_WallCommon", "IfcWall"),
        ("Pset_DoorCommon", "IfcDoor"),
        ("Pset_WindowCommon", "IfcWindow"),
        ("Pset_SlabCommon", "IfcSlab"),
        ("Pset_ColumnCommon", "IfcColumn"),
        ("Pset_BeamCommon", "IfcBeam"),
        ("Pset_MemberCommon", "IfcMember"),
        ("Pset_RoofCommon", "IfcRoof"),
        ("Pset_CoveringCommon", "IfcCovering"),
        ("Pset_CoveringCommon", "IfcCeiling"),
    ];

    /// <summary>Renders hours as minutes text, such as "90 minutes" for 1.5, and falls back to hours text when the
    /// conversion to minutes is not exact. The decoder converts minutes back to hours. Numbers are always written
    /// in the invariant culture.</summary>
    public static string Format(double hours)
    {
        // NaN, infinities and negatives throw, so callers must filter them first; Decide checks
        // NaN before calling.
        if (!double.IsFinite(hours) || hours < 0) throw new ArgumentOutOfRangeException(nameof(hours), hours, "a fire rating must be a finite, non-negative number of hours");
        var minutes = hours * 60;
        // Minutes text is used only when dividing back gives the same hours exactly, so decoding
        // returns the stored value. For example, 1.5 gives 90, and 90 / 60 is 1.5 again. Hours too
        // large for minutes overflow to infinity and fall back to hours text.
        var whole = minutes / 60 == hours;
        if (double.IsFinite(minutes) && whole)
        {
            var text = FormatNumber(minutes);
            return SpellUnit(text.EndsWith(".0", StringComparison.Ordinal) ? text[..^2] : text, "minute");
        }
        return SpellUnit(FormatNumber(hours), "hour");
    }

    /// <summary>
    /// Only the exact text "1" is singular: "1 minute", but "0 minutes" and "0.5 hours".
    /// </summary>
    private static string SpellUnit(string text, string unit) => text + " " + unit + (text == "1" ? string.Empty : "s");

    private static string FormatNumber(double value)
    {
        // Adding zero turns negative zero into positive zero, so "-0" is never written; the
        // exponent marker is lowercased.
        var text = (value + 0).ToString("R", System.Globalization.CultureInfo.InvariantCulture).Replace('E', 'e');
        // Plain digit runs of 1e16 and above are rewritten in exponent form with a two-digit
        // exponent, so "10000000000000000" becomes "1e+16".
        if (value < 1e16 || text.Contains('e')) return text;
        var digits = text.TrimEnd('0');
        return digits[..1] + (digits.Length > 1 ? "." + digits[1..] : string.Empty) + "e+" + (text.Length - 1).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>A number with an optional hour or minute unit; a number without a unit counts as minutes.</summary>
    [GeneratedRegex(@"\A[ \t\n\r\f\v]*(?<value>[+-]?(?:[0-9]+(?:\.[0-9]*)?|\.[0-9]+)(?:[eE][+-]?[0-9]+)?)[ \t\n\r\f\v]*(?<unit>h|hr|hrs|hour|hours|min|mins|minute|minutes)?[ \t\n\r\f\v]*\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DecimalGrammar();

    public static double? Decode(string? text)
    {
        // Null text fails like any unmatched text and returns null.
        var match = text is null ? Match.Empty : DecimalGrammar().Match(text);
        if (!match.Success) return null;
        var hours = double.Parse(match.Groups["value"].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
        var unit = match.Groups["unit"].Value;
        // A missing unit, or any unit not starting with h, counts as minutes. "90" and "90 min"
        // give 1.5; "2 hrs" gives 2.
        if (unit.Length == 0 || char.ToLowerInvariant(unit[0]) != 'h') hours /= 60;
        // Negative and non-finite results give null; adding zero turns "-0" into 0.
        return double.IsFinite(hours) && hours >= 0 ? hours + 0 : null;
    }

    /// <summary>Classifies a carrier parameter reading. <paramref name="hasValue"/> is the Revit API's HasValue,
    /// the one fact that separates an element that was never asked (Absent) from one that was asked of without a
    /// rating (Cleared). Whitespace and the clear text count as no answer. A carrier value with no readable
    /// duration is Unreadable.</summary>
    public static FireRatingReading Read(bool hasValue, string? text)
    {
        if (!hasValue) return FireRatingReading.Absent;
        // The clear text must match exactly and case-sensitively. The text is kept as read, with
        // null becoming empty.
        if (string.IsNullOrWhiteSpace(text) || text == ClearText) return FireRatingReading.Cleared with { Text = text ?? string.Empty };
        // Any other text that does not decode is Unreadable rather than a delete, including the
        // clear text with extra spaces.
        return Decode(text) is { } hours ? FireRatingReading.OfHours(hours, text) : FireRatingReading.Unreadable(text);
    }
}

/// <summary>The forward migration's pure decisions: what carrier text an element should hold, and whether its
/// legacy carrier disagrees with that answer. Kept pure because the Revit surface (parameter access, deletion)
/// belongs in the add-in; what is decided here is testable without a Revit instance running.</summary>
public readonly record struct FireRatingMigrationStep(string? StampText, bool RetiredDisagrees);

/// <summary>One instance-parameter migration the plan describes.</summary>
public sealed record FireRatingMigrationItem(string SourceName, long ElementId, double Hours);

public static class FireRatingMigration
{
    /// <summary>An instance with no carrier value inherits the hours its retired carrier holds, so an element
    /// stamped before the consolidation still reads as rated.</summary>
    public static FireRatingReading WithLegacyValue(FireRatingReading current, double? retiredValue) =>
        current.State == FireRatingState.Absent && retiredValue is { } value && double.IsFinite(value) && value >= 0
            ? FireRatingReading.OfHours(value, FireRatingCarrier.Format(value)) with { FromRetiredParameter = true }
            : current;

    /// <summary>Describes the owned elements whose last written command holds a fire rating in hours.</summary>
    public static IReadOnlyList<FireRatingMigrationItem> Plan(IEnumerable<OwnedElement> owned)
    {
        // Elements whose last command holds no hours are left out of the plan.
        ArgumentNullException.ThrowIfNull(owned);
        return owned
            .Select(element => (Element: element, Hours: InstanceFireRating.HoursOf(element.Command)))
            .Where(pair => pair.Hours is not null)
            .Select(pair => new FireRatingMigrationItem(pair.Element.SourceName, pair.Element.ElementId, pair.Hours!.Value))
            .ToArray();
    }

    /// <summary>From the element's current carrier reading and the effective hours, decides the text to stamp.</summary>
    public static FireRatingMigrationStep Decide(FireRatingReading current, double hours, double? retiredValue)
    {
        // Any reading other than Absent, Unreadable included, leaves the element untouched, with
        // no stamp and no disagreement.
        if (current.State != FireRatingState.Absent) return default;
        var reading = WithLegacyValue(current, retiredValue);
        // A retired value wins over the design hours, so the stamp keeps what the element already
        // said.
        var effective = reading.State == FireRatingState.Hours ? reading.Hours : hours;
        // With NaN hours and no retired value nothing is stamped; Format would throw on NaN.
        var stampText = double.IsNaN(effective) ? null : FireRatingCarrier.Format(effective);
        // The comparison is exact, so a retired value differing by any amount is reported. NaN
        // design hours always count as differing.
        var retiredDisagrees = reading.FromRetiredParameter && reading.Hours != hours;
        return new FireRatingMigrationStep(stampText, retiredDisagrees);
    }

    /// <summary>The finding for an element whose retired carrier held one value while its design held another,
    /// stated as an inapplicable intent. The legacy parameter is deliberately not deleted: it is a real instance
    /// parameter that predates this add-in's ownership stamp.</summary>
    public static InapplicableIntent RetiredDisagreementFinding(string sourceName, string retiredParameter, double retiredValue, double hours) =>
        new(sourceName, "fire_rating_hours", InstanceFireRating.Describe(hours), InstanceFireRating.Describe(retiredValue) + " in the retired " + retiredParameter,
            "this element was stamped by an older Lanlafen AI add-in, whose " + retiredParameter + " parameter held a " +
            "rating the design does not; " + FireRatingCarrier.Parameter + " preserves that value so reverse sync " +
            "can incorporate it. The legacy parameter and its binding remain intact", "medium", null, null, null);
}

/// <summary>How one discovered carrier parameter is reported back: the field name a mismatch finding carries,
/// the intent's proposed value beside it, and whether anything is due at all.</summary>
public static class FireRatingReverseRead
{
    public const string WallField = "family_type_fire_rating";

    /// <summary>
    /// Unknown kinds give null, which makes Field report nothing for them.
    /// </summary>
    public static string? FieldNameFor(string kind) => kind switch
    {
        "wall" => WallField,
        "door" or "roof" or "beam" or "window" or "column" or "member" or "floor" or "ceiling" or "covering" => "fire_rating_hours",
        _ => null,
    };

    /// <summary>A field on the element's command. An Unreadable reading returns null and is filed as a finding instead, because forcing
    /// the current value into the record would make a carrier nobody can parse indistinguishable from a document
    /// that asked for it.</summary>
    public static ChangedField? Field(string key, string field, FireRatingReading reading, IElementCommand? lastWritten, IInapplicableIntentSink? findings, string? logicalKind = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentException.ThrowIfNullOrEmpty(field);
        if (logicalKind is not null && FieldNameFor(logicalKind) is null) return null;
        var committed = InstanceFireRating.HoursOf(lastWritten);
        // If the last command holds no rating, nothing is reported whatever the carrier says. With
        // no last command at all, readings are still reported under the key.
        if (lastWritten is not null && committed is null) return null;
        var sourceName = lastWritten?.SourceName ?? key;
        switch (reading.State)
        {
            case FireRatingState.Hours:
                // Hours inherited from a retired carrier are returned but not reported clean.
                if (!reading.FromRetiredParameter) findings?.ReportClean(sourceName, "fire_rating_hours");
                return new ChangedField(key, field, reading.Hours, 0);
            case FireRatingState.Cleared:
                findings?.ReportClean(sourceName, "fire_rating_hours");
                // A clear goes back as the wire null, which records a delete.
                return new ChangedField(key, field, ReverseTranslator.WireNull, 0);
            case FireRatingState.Unreadable:
                findings?.Report(InstanceFireRating.UnreadableInRevitFinding(sourceName, committed, reading));
                return null;
            // Absent is never a delete, so it yields nothing.
            default:
                return null;
        }
    }
}
