namespace RevitAddin.Core;

/// <summary>
/// The two independent phases of document replacement, lifted out of the
/// session client so the rule is pinned without an addin context. Publishing
/// clears the arm whenever it was armed. It re-pins the session document to
/// the live capture only when the replacement was armed and the document
/// actually changed.
/// </summary>
public static class SessionDocumentReplacement
{
    public readonly record struct Decision(
        bool ClearsArm,
        bool RepinsSessionDocument);

    /// <summary>
    /// Armed but unchanged clears the arm without re-pinning. Unarmed never re-pins, even when the
    /// document changed.
    /// </summary>
    public static Decision DecidePublish(bool replacementArmed, bool documentChanged)
    {
        return new Decision(
            ClearsArm: replacementArmed,
            RepinsSessionDocument: replacementArmed && documentChanged);
    }
}
