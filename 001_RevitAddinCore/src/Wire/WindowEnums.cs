/*
 * Window panel operation and partitioning enums, each bound to its own converter. Values follow
 * member order: SideHung and SinglePanel are zero, OtherOperation is 10, and TriplePanelRight is
 * 8.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(WindowPanelOperationJsonConverter))]
public enum WindowPanelOperation {
    SideHung,
    TiltAndTurn,
    TopHung,
    BottomHung,
    PivotHorizontal,
    PivotVertical,
    SlidingHorizontal,
    SlidingVertical,
    RemovableCasement,
    FixedCasement,
    OtherOperation,
}

[JsonConverter(typeof(WindowPartitioningJsonConverter))]
public enum WindowPartitioning {
    SinglePanel,
    DoublePanelVertical,
    DoublePanelHorizontal,
    TriplePanelVertical,
    TriplePanelHorizontal,
    TriplePanelBottom,
    TriplePanelTop,
    TriplePanelLeft,
    TriplePanelRight,
}
