namespace RevitAddin.Core;

/// <summary>
/// A curtain grid's typed boundaries to the decoded request: interior positions along
/// the wall's length U and up its height V, both strictly ascending in metres (DSL
/// decision log, DL-0025). Either may be empty.
/// </summary>
public sealed record CurtainGridOverrides(
    EquatableArray<double> UPositionsMeters,
    EquatableArray<double> VPositionsMeters);
