namespace RevitAddin.Core;

public enum UpdatePace
{
    Slow,
    Balanced,
    Fast,
    ChatOnly,
    Relaxed,
}
