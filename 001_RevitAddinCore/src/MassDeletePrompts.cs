namespace RevitAddin.Core;

/// <summary>
/// The wording the mass-delete question and its park are shown to a person in, shared by every host so
/// the room records one sentence and the modal asks the same one.
/// </summary>
public static class MassDeletePrompts
{
    /// <summary>What Yes and No mean, in the design's own words.</summary>
    /// <remarks>
    /// The count and the recorded design's name are what make a person able to say whether this change
    /// matches what they intended — without them the dialog asks "are you sure" of a number it never
    /// prints. The geometry stays un-quoted, the rule every prompt in the plugin follows.
    /// </remarks>
    public static OperationConfirmation Confirmation(int deletes, int boundCount) => new(
        $"Remove {CountPhrase.Of(deletes, "element")} from this model?",
        $"The design no longer includes {deletes} of the {CountPhrase.Of(boundCount, "element")} Lanlafen AI " +
        "placed in Revit. Yes removes them; No keeps them and tells the design they stayed.");
}
