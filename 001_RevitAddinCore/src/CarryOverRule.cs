namespace RevitAddin.Core;

public sealed partial record CarryOverRule(bool OwnsMark)
{
    /// <summary>
    /// Only a CreateOpeningCommand target owns the mark. Every other target gets OwnsMark false.
    /// </summary>
    public static CarryOverRule For(IElementCommand target) => new(target is CreateOpeningCommand);

    public static IReadOnlyList<CarryOverBuiltIn> CarriedKinds { get; } =
    [
        CarryOverBuiltIn.Comments,
        CarryOverBuiltIn.Mark,
        CarryOverBuiltIn.PhaseCreated,
        CarryOverBuiltIn.PhaseDemolished,
        CarryOverBuiltIn.Workset,
        CarryOverBuiltIn.NotBuiltIn,
    ];

    public const string FennoRaParameterPrefix = "FennoRa_";

    // Whether a parameter survives the move. Owned and read-only parameters never do.
    public bool Carries(ParameterFacts parameter)
    {
        ArgumentNullException.ThrowIfNull(parameter);
        // Ownership and read-only status are checked first, so those parameters never reach
        // CarriesKind.
        return !parameter.IntegrationOwned && !parameter.IsReadOnly && CarriesKind(parameter);
    }
}
