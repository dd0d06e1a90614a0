namespace RevitAddin.Core;

/// <summary>
/// The command history's unit of storage: which fields were held back at write time and the command
/// recorded afterward.
/// </summary>
public sealed record HeldBack(HeldFields Fields, IElementCommand Record)
{
    /// <summary>Fields held for the user's sake: never written, shown like <see cref="Fields"/> until replay.</summary>
    public HeldFields Unread { get; init; }
}
