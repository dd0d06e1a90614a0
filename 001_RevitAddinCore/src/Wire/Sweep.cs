namespace RevitAddin.Core.Wire;

/// <summary>The sweep-path variant in <c>contracts/wire/wire-envelope.schema.json</c>'s
/// Geometry block. It carries no members; the sweep's defining data
/// lives on its <see cref="SweptMepRun"/> carrier.</summary>
public sealed record Sweep
{
}
