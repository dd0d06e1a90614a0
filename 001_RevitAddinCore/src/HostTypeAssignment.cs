namespace RevitAddin.Core;

/// <summary>
/// The host's report of which type an apply seated, with an optional placeholder fingerprint.
/// </summary>
public readonly record struct HostTypeAssignment(
    string TypeUniqueId,
    string TypeName,
    string? PlaceholderFingerprint = null);
