namespace RevitAddin.Core;

// The pair the guid names and its staleness test (REF-029 §3): an element carrying the guid must
// carry the pair, because this install wrote the guid in a past that never wrote the pair. The pair
// locates the entry; the values are stamped only onto an element the entry positively names.
public sealed record IdentityStampOwner(string SourceName, long ElementId, string? UniqueId, string Kind);
