namespace RevitAddin.Core;

public enum MepSystemTypeAction
{
    Create,
    Refuse,
    Use,
    /// <summary>The payload's name for <see cref="Refuse"/>: the pick refused the run before any write.</summary>
    ManualRefused = Refuse,
    /// <summary>The payload's name for <see cref="Use"/>: the run joins the document's existing system type.</summary>
    Join = Use,
}
