namespace RevitAddin.Core;

/// <summary>The phasing chosen for a view: the filter to set, or the gap that explains why none is set.</summary>
public sealed record ViewPhasingChoice(ViewPhasingKind Kind, long FilterId, string? Gap);
