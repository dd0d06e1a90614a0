namespace RevitAddin.Core;

/// <summary>One tab somebody could be OFFERED, with what the platform already says about it.</summary>
public sealed record ViewTabCandidate<T>(T Tab, DateTime? LastActivated, bool IsDraftPreview);
