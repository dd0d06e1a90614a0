namespace RevitAddin.Core;

/// <summary>
/// The layer stamp a placed type carries: its fingerprint and whether it is a design build-up.
/// </summary>
public readonly record struct HostTypeLayerStamp(string Fingerprint, bool IsDesignBuildUp);
