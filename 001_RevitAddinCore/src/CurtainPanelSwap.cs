namespace RevitAddin.Core;

/// <summary>
/// Classifies one placement change for the curtain panel swap.
/// </summary>
public static class CurtainPanelSwap
{
    public static CurtainPanelSwapChange Classify(string? boundKind, bool isDoorInCurtainWall, bool isCurtainPanel, bool hasServerKey)
    {
        // Only a bound door now read as a curtain panel with a server key is a removal. Only an
        // unbound door in a curtain wall is an addition.
        return boundKind switch
        {
            "door" when isCurtainPanel && hasServerKey => CurtainPanelSwapChange.DoorRemoved,
            null when isDoorInCurtainWall => CurtainPanelSwapChange.DoorAdded,
            _ => CurtainPanelSwapChange.None,
        };
    }
}
