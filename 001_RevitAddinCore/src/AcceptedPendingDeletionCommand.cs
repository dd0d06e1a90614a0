namespace RevitAddin.Core;

/// <summary>
/// The durable promise the element stamp remembers: accepted removal of a pending element that is
/// still present is completed during a later single-batch apply instead of producing a false drift alarm.
/// Authority is <see cref="TypeAuthority.Stated"/>.
/// </summary>
internal sealed record AcceptedPendingDeletionCommand(
    string SourceName,
    string Fingerprint,
    ElementBindingIdentity Identity,
    string DesignUid,
    string NativeUniqueId) : IElementCommand
{
    public TypeAuthority Authority => TypeAuthority.Stated;

    /// <summary>
    /// nameof yields the text "PendingDeletion", so renaming that ApplyOp member changes this Kind
    /// string too.
    /// </summary>
    public string Kind => nameof(ApplyOp.PendingDeletion);
}
