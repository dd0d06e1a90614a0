#nullable enable
using System;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// The grid spacing a curtain wall type is requested with.
/// </summary>
public sealed partial record CurtainGridTypeRequest
{
    private readonly bool _measured;
    private readonly Direction _u;
    private readonly Direction _v;

    private CurtainGridTypeRequest(bool measured, Direction u, Direction v)
    {
        _measured = measured;
        _u = u;
        _v = v;
    }

    /// <summary>
    /// The type request for <paramref name="command"/>'s grid: measured when
    /// the grid is explicit, otherwise each direction's authored layout.
    /// </summary>
    public static CurtainGridTypeRequest Of(CreateCurtainWallCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // The measured branch blanks both directions. Matching it therefore goes through HeldBy's
        // measured test, not the per-direction one.
        return CurtainWallGeometry.UsesExplicitGrid(command)
            // A measured grid names no layout in either direction.
            ? new(measured: true,
                  new(null, null, null),
                  new(null, null, null))
            : new(measured: false,
                  Direction.Of(
                      command.ULayout,
                      command.UValue,
                      command.UAdjustForMullionSize),
                  Direction.Of(
                      command.VLayout,
                      command.VValue,
                      command.VAdjustForMullionSize));
    }


    /// <summary>
    /// When nothing is stated, Suffix is empty and HeldBy accepts every type, even a null one.
    /// </summary>
    private bool IsStated => _measured || _u.IsStated || _v.IsStated;

    /// <summary>
    /// The deterministic type-name suffix for this request — a digest of its
    /// canonical text.
    /// </summary>
    public string Suffix =>
        IsStated
            ? " (grid " + MullionTypeSpecs.Digest(
                _measured ? "measured" : _u.Canonical() + "|" + _v.Canonical()) + ")"
            : string.Empty;

    /// <summary>
    /// Whether a class is <b>exactly</b> one this request describes.
    /// </summary>
    /// <remarks>
    /// A measured request is held only by a type with no layout in either
    /// direction; an unstated request is held by any type.
    /// </remarks>
    public bool HeldBy(CurtainTypeLive? live) =>
        IsStated
            ? live is not null
              && ((!_measured && _u.HeldBy(live.U) && _v.HeldBy(live.V))
                  || (_measured && !live.U.Layout.HasValue && !live.V.Layout.HasValue))
            : true;

    private sealed partial record Direction(
        CurtainSpacingLayout? Layout,
        double? SpacingMeters,
        bool? AdjustForMullionSize)
    {
        /// <summary>
        /// One direction's request; the spacing counts only for a distance
        /// layout with a positive value.
        /// </summary>
        public static Direction Of(string layout, double value, bool? adjust)
        {
            // A null classification leaves Layout unset, which HeldBy treats as matching any
            // layout.
            var classified = CurtainGridLayout.ClassifyLayout(layout);
            // Zero or negative values, and any value under a non-distance layout, become null. The
            // type is then asked for no spacing.
            return new Direction(
                classified,
                classified is { } kind && CurtainGridLayout.IsDistanceLayout(kind) && value > 0
                    ? value
                    : null,
                adjust);
        }

        /// <summary>
        /// A null field matches anything. A stated spacing requires the type to hold a spacing that
        /// is the same length within RevitLengthUnits' tolerance. The canonical text below feeds
        /// Suffix, so changing its order or tokens renames every type.
        /// </summary>
        public bool HeldBy(CurtainGridLive live) =>
            (Layout is null || Layout == live.Layout)
            && (SpacingMeters is not { } spacing
                || (live.SpacingMeters is { } held
                    && RevitLengthUnits.SameLengthMeters(held, spacing)))
            && (AdjustForMullionSize is null || AdjustForMullionSize == live.AdjustForMullionSize);

        /// <summary>
        /// One direction's canonical text — every field a fixed-format token,
        /// so free text can never smuggle into the digest's input.
        /// </summary>
        public string Canonical() =>
            $"{Layout?.ToString() ?? "unset"}," +
            $"{(SpacingMeters is { } metres ? MullionTypeSpecs.Micrometers(metres) : "unset")}," +
            $"{AdjustForMullionSize?.ToString() ?? "unset"}";
    }
}
