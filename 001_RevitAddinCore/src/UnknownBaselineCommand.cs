namespace RevitAddin.Core;

/// <summary>
/// A baseline command standing in for a persisted record that could not be read back as a typed
/// command. Its type authority is always <see cref="TypeAuthority.Stated"/>, and the source name
/// stays the addressing identity.
/// </summary>
/// <param name="SourceName">The source name the record addresses.</param>
/// <param name="Kind">The command kind the record names.</param>
/// <param name="PersistedFingerprint">The fingerprint persisted with the record.</param>
/// <param name="Retained">
/// The intact originally-typed command the record still evidences, or null when nothing the record
/// carries yields one.
/// </param>
internal sealed record UnknownBaselineCommand(
    string SourceName,
    string Kind,
    string PersistedFingerprint,
    IElementCommand? Retained = null) : IElementCommand, IResolvesOnlyItsOwnLevels
{
    /// <inheritdoc />
    public TypeAuthority Authority => TypeAuthority.Stated;

    /// <summary>The railing readback frame of a retained command, or null.</summary>
    public RailingPathFrame? RailingReadbackFrame { get; init; }

    /// <summary>The last committed write before a person's own post, or null when none exists.</summary>
    public IElementCommand? LastWriteBeforeAPersonsPost { get; init; }

    /// <summary>The readback frame of a retained wall opening command, or null.</summary>
    public WallOpeningReadbackFrame? WallOpeningReadbackFrame { get; init; }

    /// <summary>The retained roof command whose geometry serves as the readback baseline, or null.</summary>
    public CreateRoofCommand? RoofReadbackEdges { get; init; }

    /// <summary>The origin of the offending record.</summary>
    public DivergenceOrigin Origin { get; init; }
}
