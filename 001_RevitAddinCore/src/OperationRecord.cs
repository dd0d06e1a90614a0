namespace RevitAddin.Core;

/// <summary>The last operation the add-in ran, as a feedback report carries it.</summary>
public sealed record OperationRecord(string Label, DateTimeOffset StartedAt, DateTimeOffset? EndedAt, bool Canceled);
