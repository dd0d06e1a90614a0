using System.Collections.Generic;

namespace RevitAddin.Core;

/// <summary>
/// The engineer's local facts about one wall.
/// </summary>
public sealed record WallIfcCarrierFacts(
    bool IsStackedWallMember,
    bool ExportsAsIfcWall,
    bool IsInModelGroup,
    bool TopIsLevelConstrained,
    bool TopOffsetWrittenWhileLevelBound,
    double NativeTopOffsetMeters,
    double? NativeBaseOffsetMeters,
    int? NativeLocationLineIndex,
    string LastWrittenStructuralUsage,
    StampParameterReading BaseOffset,
    StampParameterReading LocationLine,
    StampParameterReading TopOffset,
    StampParameterReading StructuralUsage,
    StampParameterReading Kind);

/// <summary>A member the decider could not stamp, with the stated reason.</summary>
public sealed record WallIfcCarrierSkip(string ParameterName, WallStampSkip Reason);

/// <summary>
/// What the decider did, written down: the writes it makes and every
/// member it did not write, listed with its reason.
/// </summary>
public sealed record WallIfcCarrierDecision(
    IReadOnlyList<StampWrite> Writes,
    bool? StructuralSignificant,
    IReadOnlyList<WallIfcCarrierSkip> Skips,
    bool? TopOffsetWrittenWhileLevelBound = null,
    bool StructuralUsageWithheld = false);
