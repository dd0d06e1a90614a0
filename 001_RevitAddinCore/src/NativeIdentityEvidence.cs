using System.Reflection;

namespace RevitAddin.Core;

/// <summary>
/// Native facts observable beside a Revit-created hosted FamilyInstance.
/// </summary>
[Obfuscation(Exclude = true, ApplyToMembers = true)]
public sealed record NativeIdentityEvidence(
    bool HasIdentityCarrier,
    string? StampedGlobalId,
    string? SourceName,
    string? Uid);
