namespace RevitAddin.Core;

/// <summary>
/// A design expanded into commands: every command in design order, the creation order (stair-hosted
/// rails left to their stairs), the rails a stair builds itself, the source names the design answers
/// for, and the fan-outs that name themselves while yielding no part.
/// </summary>
public sealed record DesignCommands(
    IReadOnlyList<IElementCommand> All,
    IReadOnlyList<IElementCommand> CreateOrder,
    IReadOnlySet<string> RailsBuiltByStairs,
    IReadOnlySet<string> Present,
    IReadOnlySet<string> FanOutsYieldingNothing);
