namespace RevitAddin.Core;

/// <summary>
/// What survives of a wall profile once read back: the encoded profile, if any, and an issue
/// describing what was lost in fidelity, if any.
/// </summary>
public readonly record struct WallProfileProjection(string? EncodedProfile, string? FidelityIssue);
