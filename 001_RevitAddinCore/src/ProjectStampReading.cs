namespace RevitAddin.Core;

/// <summary>
/// What a document's project stamp reads as: no stamp, a readable stamp, or a stamp that could not
/// be read together with the reason.
/// </summary>
public sealed record ProjectStampReading(ProjectBindingData? Stamp, FormatException? Unreadable)
{
    /// <summary>A document that has no project stamp at all.</summary>
    public static readonly ProjectStampReading Unstamped = new(Stamp: null, Unreadable: null);

    /// <summary>
    /// Blank or whitespace input is Unstamped rather than unreadable. Only FormatException becomes
    /// Unreadable; any other exception from FromJson propagates.
    /// </summary>
    public static ProjectStampReading Of(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Unstamped;
        }

        try
        {
            return new ProjectStampReading(ProjectBindingData.FromJson(json), Unreadable: null);
        }
        catch (FormatException exception)
        {
            return new ProjectStampReading(Stamp: null, exception);
        }
    }
}
