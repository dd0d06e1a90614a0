namespace RevitAddin.Core;

/// <summary>
/// What one batch of wall commands left behind: a <see cref="CreateResult"/> per command, in the
/// order the commands were given, and whether the batch as a whole ran its course. The account
/// of one wall is one entry, written once, here.
/// </summary>
public sealed record WallBatchResult(IReadOnlyList<CreateResult> Results, WallBatchCompletion Completion);
