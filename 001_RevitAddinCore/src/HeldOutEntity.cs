namespace RevitAddin.Core;

/// <summary>
/// An entity of the snapshot that could not be read or keyed, held out with the reason; the
/// position is its index among the snapshot's entities.
/// </summary>
public sealed record HeldOutEntity(string Name, string Type, string Reason, int Position);
