namespace RevitAddin.Core;

/// <summary>
/// Facts read from one parameter that decide whether it carries over to the replacement.
/// </summary>
public sealed record ParameterFacts(
    CarryOverBuiltIn BuiltIn,
    string? Name,
    Guid? SharedGuid,
    bool IsProjectParameter,
    bool IsReadOnly,
    bool HasValue)
{
    // True for a parameter owned by an integration rather than by the user.
    public bool IntegrationOwned { get; init; }
}
