namespace RevitAddin.Core;

// The values an arriving write stamps (REF-047), where IdentityStampSet.Of read them off the
// publication's ledger key — §9 item 2: "the guid forms a read-back pass carries with an arriving
// write". They name the entry itself, so the owner pair stands beside them and the whole is what
// both the sibling test and the write stamping test. SourceName is `/`-free by construction
// (StampNameSafe, REF-068): a pair is read before any write, so a name the safe text would then
// have to change would disagree with the stamp. Uid is the register's companion, absent where it
// was never read. Either null means that field is not stamped — call sites build this literally,
// so there is no nonemptiness factory to satisfy (the no-empty-string rule).
public sealed record IdentityStampValues(string? IfcGuid, string? SourceName, string? Uid = null);
