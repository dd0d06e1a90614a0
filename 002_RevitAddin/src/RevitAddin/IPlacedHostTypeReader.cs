namespace RevitAddin;

/// <summary>Reads a placed host's type as built: its compound structure's total width.</summary>
internal interface IPlacedHostTypeReader
{
    /// <summary>The width in metres, or null when the host or its structure cannot be read.</summary>
    double? TryGetCompoundWidthMeters(long hostElementId);
}
