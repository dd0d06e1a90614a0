namespace RevitAddin.Core;

/// <summary>A pipe endpoint a review names: the pipe's source name and which of its ends.</summary>
public sealed record ReviewedPipeEnd(string SourceName, int EndIndex);
