/*
 * Pairs a curve read's outcome with the curve kind it met and, on success, the fields read.
 * Success factories fix the kind: Straight gives "Line", Curved gives "Arc" and Elliptical gives
 * "Ellipse". Refused keeps the kind the caller passes and leaves Value null. Reason turns the
 * outcome into a sentence for explaining the result.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace RevitAddin.Core;

/// <summary>The value <see cref="ElementTypeAdapter.TryReadLine"/> holds instead of partial truth
/// — the curve kind next to the outcome, so a refusal still names the curve it met.</summary>
[ExcludeFromCodeCoverage(Justification = "a positional record: every member is language-generated, and equality is testkit's kindRead model identity")]
public readonly record struct CurveReadResult(
    CurveReadOutcome Outcome,
    string CurveKind,
    IReadOnlyDictionary<string, object>? Value) {
    public const string NoCurveKind = "none";

    /// <summary>
    /// The kind is fixed to "Line" whatever the value holds, so CurveKind always agrees with a
    /// Straight outcome.
    /// </summary>
    public static CurveReadResult Straight(IReadOnlyDictionary<string, object> value) =>
        new(CurveReadOutcome.Straight, "Line", value);

    public static CurveReadResult Curved(IReadOnlyDictionary<string, object> value) =>
        new(CurveReadOutcome.Curved, "Arc", value);

    /// <summary>An ellipse, read as its stored parametric fields.</summary>
    public static CurveReadResult Elliptical(IReadOnlyDictionary<string, object> value) =>
        new(CurveReadOutcome.Elliptical, "Ellipse", value);

    /// <summary>
    /// Value is null here, so a refusal carries only the outcome and the kind string the caller
    /// supplies.
    /// </summary>
    public static CurveReadResult Refused(CurveReadOutcome outcome, string curveKind) =>
        new(outcome, curveKind, Value: null);

    /// <summary>
    /// The discard arm takes every outcome not listed above, so any other CurveReadOutcome value is
    /// explained as a host-frame mapping failure.
    /// </summary>
    public string Reason => Outcome switch {
        CurveReadOutcome.Straight => "a straight run, read as {start, end}",
        CurveReadOutcome.Curved => "a curve, read as the DSL arc's stored parametric fields",
        CurveReadOutcome.Elliptical => "an ellipse, read as the DSL ellipse's stored parametric fields",
        CurveReadOutcome.NotCurveLocated => "the element is not curve-located, so it has no location curve to read",
        CurveReadOutcome.UnboundCurve => "the location curve is UNBOUND (a full circle): it has no end parameters to read, and no committed Revit element can hold one",
        CurveReadOutcome.UnsupportedKind =>
            "the DSL location_line is a Line, an Arc or an Ellipse — the three curve kinds Revit itself will store — and a chord through this curve's ends would redraw over, and so revert, the human's curve",
        _ => "the curve's host frame could not be mapped exactly onto the DSL curve, and a wrong curve would both corrupt the design and redraw over the human's wall",
    };
}
