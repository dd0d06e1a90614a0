namespace RevitAddin.Core;

/// <summary>
/// The phase-creation parameter pair (Created + Demolished) used by <see cref="PhaseSync"/>.
/// Compared with value equality, so an unstated side is null rather than a sentinel string
/// that could collide with a user phase name.
/// </summary>
/// <param name="Created">The adopted Created phase name, or null when unstated.</param>
/// <param name="Demolished">The adopted Demolished phase name, or null when unstated.</param>
public sealed record PhaseNames(string? Created, string? Demolished)
{
    /// <summary>True when neither parameter names an adopted phase.</summary>
    public bool IsUnstated => Created is null && Demolished is null;

    /// <summary>The both-unstated pair - a model that adopted no phase.</summary>
    public static PhaseNames Unstated { get; } = new(null, null);
}
