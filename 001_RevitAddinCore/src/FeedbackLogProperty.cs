namespace RevitAddin.Core;

/// <summary>
/// One log event property as the ring captures it: the RAW value (so the
/// scrubber can both type and count it) and the formatted text computed at
/// emit time.
/// </summary>
public sealed record FeedbackLogProperty(string Name, object? Value, string Text);
