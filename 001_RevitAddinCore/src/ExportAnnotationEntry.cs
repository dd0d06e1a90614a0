namespace RevitAddin.Core;

/// <summary>
/// A methodology's annotation on a handoff export: which <see cref="Source" />
/// the entry annotates, its purpose, the annotation's unique id and its
/// generated state. <see cref="Owned" />: whether this methodology owns the entry.
/// </summary>
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public sealed record ExportAnnotationEntry(
    string Source,
    string Purpose,
    string AnnotationUniqueId,
    string GeneratedState,
    bool Owned = true);
