namespace RevitAddin.Core;

/// <summary>
/// What crossing from an apply plan to native edit cannot do once a <c>RebuildSystem</c> write
/// is in the plan: the system program carries its own rewire intent into the flight
/// (<see cref="MechanicalRiserIntents"/>), and the native program can translate only intent classes
/// it has truly ported. Every other native intent <i>holds</i> rather than crossing.
/// This record IS that variant set — <c>Built</c> names the program that carries the writes,
/// <c>HeldBack</c> the intents it does not. <see cref="SpecInterpreter.CarryIntoMechanicalNative"/>
/// constructs it; the result cannot be an unlabeled tuple. Kept out of <see cref="FennoRaApply"/>
/// so the set is a testable court of law rather than bytes embedded in a native add-in assembly.
/// </summary>
internal sealed record RebuildCarrying(
    IElementCommand Built,
    HeldBack HeldBack);
