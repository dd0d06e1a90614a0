namespace RevitAddin.Core;

/// <summary>
/// The room update judgment's verdict. <see cref="Seed"/> is the computed interior seed for
/// <see cref="RoomUpdateAction.Place"/> and <see cref="RoomUpdateAction.Move"/> and
/// <see langword="null"/> for <see cref="RoomUpdateAction.None"/>.
/// </summary>
public readonly record struct RoomUpdateDecision(RoomUpdateAction Action, PointXY? Seed);
