namespace RevitAddin.Core;

/// <summary>Execution/failure correlation for one shifted flight; never public DSL identity.</summary>
public sealed record StairFlightIdentity(ElementBindingIdentity Binding, string Uid, string DslTypeName);
