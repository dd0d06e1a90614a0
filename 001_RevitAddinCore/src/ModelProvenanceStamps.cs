using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace RevitAddin.Core;

/// <summary>
/// The two assembly-metadata stamps the build emits from its git provenance, keys
/// <c>FennoRaGitDirty</c> and <c>FennoRaSourceTreeSha</c> (<c>Create-Bundle.ps1</c>). A
/// <see langword="null"/> member is an overlay assembly that emits no metadata over the base assembly's
/// own <c>"+" + GitCommit</c> informational version. This reads what an assembly declares; it never
/// decides validity, which belongs to the gates (<c>Validate-Bundle.ps1</c>, <c>FennoRaPlanCommitGate</c>).
/// </summary>
public sealed record ProvenanceStamps(string? InformationalVersion, string? GitDirty, string? SourceTreeSha);

/// <summary>
/// Read-only metadata provenance evidence for an authored Revit model element. The evidence is a property of the model alone, never of the running installation:
/// <c>Drawable</c> and the element's built-in category depend only on the model, while
/// <c>OwnedByFennoRa</c> records only whether the element carries the reserved ownership parameter
/// with the required value. Whether that ownership story is coherent with the registry and
/// installed content is the gates' judgement, not this record's.
/// </summary>
public sealed record PlanContent(
    string Category,
    string BuiltInCategory,
    bool Drawable,
    bool OwnedByFennoRa);
