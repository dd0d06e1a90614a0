namespace RevitAddin.Core;

using RevitAddin.Core.Wire;

// The wire's reply to one pass: Told is the skips and declines among `applied.outcomes` — the
// very items the host judged.
public sealed record HumanEditReply(int Status, EventApplied? Applied)
{
    /// <summary>
    /// A missing Applied or Outcomes gives an empty list, not null.
    /// </summary>
    public IReadOnlyList<HumanEditResult> Told => Applied?.Outcomes?
        .Where(result => result.Outcome is HumanEditResultOutcome.Skipped or HumanEditResultOutcome.Declined).ToArray() ?? [];

    public static HumanEditReply Of(int status, System.Text.Json.Nodes.JsonObject? body)
    {
        if (body is null)
        {
            return new HumanEditReply(status, null);
        }
        try
        {
            return new HumanEditReply(status, System.Text.Json.JsonSerializer.Deserialize<EventApplied>(body));
        }
        catch (System.Text.Json.JsonException)
        {
            return new HumanEditReply(status, null);
        }
    }
}
