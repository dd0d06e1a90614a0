namespace RevitAddin.Core;

public enum UpdatePace
{
    Slow,
    Balanced,
    Fast,
    ChatOnly,
    /// <summary>The forward applier's starting pace, before a pass reads the chosen one: the slow pace.</summary>
    Relaxed = Slow,
}
