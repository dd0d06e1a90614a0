namespace RevitAddin.Core;

/// <summary>
/// Why a callback fired, and the last write made on its behalf: the part of a Revit
/// event a handler acts on.
/// </summary>
/// <remarks>
/// The consumer owns the truth about writes: it makes every one, through a command
/// that knows its own expression, so the last one made on the callback's behalf is
/// its to name. Reading a value back is not enough, because rounding folds two opinions
/// into one answer and a write that changes nothing reads back as the write that held,
/// while several writes against one update collapse to one. Human activity answers
/// <see cref="WriteIntent.HumanOriginated"/>, which names no write at all: the value on
/// disk is a human's to keep.
/// </remarks>
public readonly record struct UpdateContext(WriteIntent Intent, IElementCommand? LastWritten)
{
    /// <summary>Whether the live value Revit shows already reflects the last write.</summary>
    public bool RevitShowsLastWrite { get; init; }

    /// <summary>The id of the element this update replaced, when there is one.</summary>
    public long? ReplacedElementId { get; init; }

    /// <summary>A write whose effect has not been observed yet.</summary>
    public IElementCommand? UnobservedBaseline { get; init; }

    /// <summary>
    /// The update that arrives with no write in hand, the shape a human edit takes.
    /// </summary>
    public static UpdateContext FromHuman { get; } = new(WriteIntent.HumanOriginated, null);

    /// <remarks>
    /// The one write-originated shape. A human edit has no last write and goes through
    /// <see cref="FromHuman"/>, so a caller naming a write says <see cref="WriteIntent.DesignOriginated"/>
    /// by having it, and the two facts stay unable to disagree.
    /// </remarks>
    public static UpdateContext FromDesign(IElementCommand lastWritten) =>
        new(WriteIntent.DesignOriginated, lastWritten);

    /// <summary>
    /// Read a value from the last write when it is a <typeparamref name="TCommand"/>;
    /// otherwise <paramref name="live"/> when Revit shows the last write, else
    /// <paramref name="unknown"/>.
    /// </summary>
    public T LastWrittenValue<TCommand, T>(Func<TCommand, T> ofLastWritten, T live, T unknown)
        where TCommand : IElementCommand
    {
        ArgumentNullException.ThrowIfNull(ofLastWritten);
        // A last write of the requested command type always wins, whatever RevitShowsLastWrite
        // says. live is used only when there is no such write.
        if (LastWritten is TCommand command)
            return ofLastWritten(command);
        // With no matching write, the init-only flag decides between live and unknown. FromHuman
        // leaves the flag false, so it yields unknown unless a caller sets the flag.
        return RevitShowsLastWrite ? live : unknown;
    }
}
