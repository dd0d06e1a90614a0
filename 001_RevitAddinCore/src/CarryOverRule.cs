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

    // Whether the parameter's kind is one carried over: the listed built-ins (the mark only while
    // the rebuilt target does not own it), and project or shared parameters that are not this
    // add-in's own. A parameter with no value has nothing to carry.
    private bool CarriesKind(ParameterFacts parameter) => parameter.HasValue && parameter.BuiltIn switch
    {
        CarryOverBuiltIn.Mark => !OwnsMark,
        CarryOverBuiltIn.NotBuiltIn => (parameter.SharedGuid is not null || parameter.IsProjectParameter)
            && !(parameter.Name ?? "").StartsWith(FennoRaParameterPrefix, StringComparison.Ordinal),
        CarryOverBuiltIn.Other => false,
        var kind => CarriedKinds.Contains(kind),
    };
}
