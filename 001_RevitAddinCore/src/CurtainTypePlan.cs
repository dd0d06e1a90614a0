namespace RevitAddin.Core;

/// <summary>The curtain type one build edit resolves to: the type name to use, the structural
/// function to stamp on it when one is needed, and whether the type is the empty-panels
/// variant.</summary>
public readonly record struct CurtainTypePlan(
    string TypeName,
    int? FunctionToStamp,
    bool StampEmptyPanels = false);
