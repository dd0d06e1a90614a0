namespace RevitAddin.Core;

/// <summary>
/// The reads a diverged-element check needs: whether a key still diverges, an element's stamp, where the
/// last-write judgement goes, and optional room lookups.
/// </summary>
public sealed record DivergedElementReads(
    Func<string, bool> StillDiverged,
    Func<long, string> StampOf,
    Action<string, long, LastWriteEvidence> Judged,
    Func<long, bool>? IsRoom = null,
    Func<string, long, RoomDesignFields>? RoomFieldsInDesign = null);
