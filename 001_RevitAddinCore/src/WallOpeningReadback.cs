/*
 * Records a wall opening's origin as a JSON wrapper that holds the native reading beside a
 * versioned "wallOpening" box with the level datum, the authored origin and a correction equal to
 * authored minus native. Capture builds the wrapper from a frame and a first native reading.
 * TryRead parses it back, and NativeValue and Advance unwrap or rewrap it while passing
 * non-evidence values through unchanged. AcceptNative folds any drift in the native reading into
 * the correction, so Posted (native plus correction) keeps reporting the same origin.
 * WallOpeningReadback derives the frame from a slab-opening create command and turns two corner
 * points in feet into a level-relative origin value.
 */
namespace RevitAddin.Core;

/// <summary>
/// The recorded origin of a wall opening: the native reading plus one level-relative correction
/// that maps it onto the authored origin. The evidence is stored beside the native value, so a
/// later native reading can be advanced while keeping the frame and correction together.
/// </summary>
public readonly record struct WallOpeningOriginEvidence(
    WallOpeningReadbackFrame Frame,
    PointXYZ Correction)
{
    /// <summary>
    /// Canonicalises the value, requires a JSON object and reads three coordinates; returns false
    /// if any coordinate is NaN or infinite, even though point then still holds the parsed values.
    /// </summary>
    public static bool TryPoint(object? value, out PointXYZ point)
    {
        point = default;
        if (!ReverseReadValue.TryCanonical(value, out var canonical)
            || canonical.ValueKind != System.Text.Json.JsonValueKind.Object
            || !ReverseReadValue.TryPoint(canonical, out var coordinates))
        {
            return false;
        }
        point = new PointXYZ(coordinates.Item1, coordinates.Item2, coordinates.Item3);
        return Finite(point);
    }

    public static System.Text.Json.JsonElement Capture(
        WallOpeningReadbackFrame frame,
        System.Text.Json.JsonElement native)
    {
        // Throws instead of returning false, because a correction built from non-finite inputs
        // would corrupt every later posted value.
        if (!double.IsFinite(frame.LevelElevationMeters)
            || !Finite(frame.AuthoredOriginMeters)
            || !TryPoint(native, out var nativePoint))
        {
            throw new System.InvalidOperationException(
                "Wall opening origin evidence requires finite coordinates.");
        }
        // With authored (2, 3, 0.5) and native (1.5, 3, 0), the correction is (0.5, 0, 0.5), so
        // Posted on that native point gives back the authored origin.
        var anchor = frame.AuthoredOriginMeters;
        return new WallOpeningOriginEvidence(
            frame,
            new PointXYZ(
                anchor.X - nativePoint.X,
                anchor.Y - nativePoint.Y,
                anchor.Z - nativePoint.Z)).WithNative(native);
    }

    /// <summary>
    /// Stores the native element untouched under "native" and writes version 1, which is the only
    /// version TryRead accepts.
    /// </summary>
    public System.Text.Json.JsonElement WithNative(System.Text.Json.JsonElement native)
        => System.Text.Json.JsonSerializer.SerializeToElement(
            new
            {
                native,
                wallOpening = new
                {
                    version = 1,
                    datum = Frame.LevelElevationMeters,
                    authored = Value(Frame.AuthoredOriginMeters),
                    correction = Value(Correction),
                },
            });

    /// <summary>
    /// Returns the input as it is when it does not parse as evidence, so callers can pass bare or
    /// wrapped readings alike.
    /// </summary>
    public static System.Text.Json.JsonElement NativeValue(System.Text.Json.JsonElement recorded)
        => TryRead(recorded, out _) ? recorded.GetProperty("native") : recorded;

    /// <summary>
    /// Keeps the stored frame and correction and only swaps the native part; a recorded value that
    /// is not evidence is replaced by the bare new reading.
    /// </summary>
    public static System.Text.Json.JsonElement Advance(
        System.Text.Json.JsonElement recorded,
        System.Text.Json.JsonElement native)
        => TryRead(recorded, out var evidence) ? evidence.WithNative(native) : native;

    internal System.Text.Json.JsonElement AcceptNative(
        System.Text.Json.JsonElement previous,
        System.Text.Json.JsonElement native)
    {
        // Because previous is unwrapped first, it may be either evidence or a bare point. With
        // correction X 0.5, previous native X 1.5 and new X 1.7, the new correction X is 0.3, and
        // the posted X stays at 2.0.
        if (!TryPoint(NativeValue(previous), out var recorded)
            || !TryPoint(native, out var source))
        {
            throw new System.InvalidOperationException(
                "An accepted wall opening read needs finite native coordinates.");
        }
        // The shift between the previous and the new native reading is absorbed into the
        // correction, so the posted value stays where it was.
        var measured = this with
        {
            Correction = new PointXYZ(
                Correction.X + recorded.X - source.X,
                Correction.Y + recorded.Y - source.Y,
                Correction.Z + recorded.Z - source.Z),
        };
        return measured.WithNative(native);
    }

    public static bool TryRead(
        System.Collections.Generic.IReadOnlyDictionary<string, System.Text.Json.JsonElement> fields,
        out WallOpeningOriginEvidence evidence)
    {
        evidence = default;
        // Looks only at the "origin" field, which is the field name Read writes; a missing key
        // yields false.
        return fields.TryGetValue("origin", out var value) && TryRead(value, out evidence);
    }

    public static bool TryRead(
        System.Text.Json.JsonElement recorded,
        out WallOpeningOriginEvidence evidence)
    {
        evidence = default;
        // Rejects anything other than an integer version 1, a non-finite datum, or a native,
        // authored or correction value that TryPoint refuses.
        if (recorded.ValueKind != System.Text.Json.JsonValueKind.Object
            || !recorded.TryGetProperty("native", out var native)
            || !TryPoint(native, out var nativePoint)
            || !recorded.TryGetProperty("wallOpening", out var box)
            || box.ValueKind != System.Text.Json.JsonValueKind.Object
            || !box.TryGetProperty("version", out var version)
            || version.ValueKind != System.Text.Json.JsonValueKind.Number
            || !version.TryGetInt32(out var versionNumber)
            || versionNumber != 1
            || !box.TryGetProperty("datum", out var datum)
            || datum.ValueKind != System.Text.Json.JsonValueKind.Number
            || !datum.TryGetDouble(out var datumNumber)
            || !double.IsFinite(datumNumber)
            || !box.TryGetProperty("authored", out var authored)
            || !TryPoint(authored, out var authoredPoint)
            || !box.TryGetProperty("correction", out var correction)
            || !TryPoint(correction, out var correctionPoint))
        {
            return false;
        }
        evidence = new WallOpeningOriginEvidence(
            new WallOpeningReadbackFrame(datumNumber, authoredPoint),
            correctionPoint);
        return true;
    }

    /// <summary>
    /// Adds the correction to a native point and formats the result like the authored value.
    /// </summary>
    public object Posted(PointXYZ native)
        => Value(new PointXYZ(
            native.X + Correction.X,
            native.Y + Correction.Y,
            native.Z + Correction.Z));

    internal static object Value(PointXYZ point)
        => ReverseTranslator.LevelRelativeOriginValue(point.X, point.Y, new LevelRelativeZ(point.Z));

    private static bool Finite(PointXYZ point)
        => double.IsFinite(point.X) && double.IsFinite(point.Y) && double.IsFinite(point.Z);
}

public readonly record struct WallOpeningReadbackFrame(
    double LevelElevationMeters,
    PointXYZ AuthoredOriginMeters = default);

public static class WallOpeningReadback
{
    /// <summary>
    /// Only a CreateSlabOpeningCommand yields a frame; for every other command the result is null.
    /// </summary>
    public static WallOpeningReadbackFrame? Frame(IElementCommand command)
        => command is CreateSlabOpeningCommand opening
            ? new WallOpeningReadbackFrame(
                opening.LevelElevationMeters,
                new PointXYZ(
                    opening.OriginXMeters,
                    opening.OriginYMeters,
                    opening.OriginZMeters))
            : null;

    /// <summary>
    /// Attaches the frame to the field so later readback can use the opening's datum and authored
    /// origin.
    /// </summary>
    public static ChangedField Read(
        string key,
        PointXYZ cornerAFeet,
        PointXYZ cornerBFeet,
        WallOpeningReadbackFrame frame,
        long elementId = 0)
        => new(key, "origin", OriginValue(cornerAFeet, cornerBFeet, frame), elementId)
        {
            WallOpeningFrame = frame,
        };

    /// <summary>
    /// Takes the midpoint of the corners in X and Y and the lower Z, then converts them to meters.
    /// For corners (0, 0, 10) and (4, 2, 12) in feet, it uses (2, 1, 10) feet.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, object?> OriginValue(
        PointXYZ cornerAFeet,
        PointXYZ cornerBFeet,
        WallOpeningReadbackFrame frame)
        => ReverseTranslator.LevelRelativeOriginValue(
            RevitLengthUnits.ToMeters((cornerAFeet.X + cornerBFeet.X) * 0.5),
            RevitLengthUnits.ToMeters((cornerAFeet.Y + cornerBFeet.Y) * 0.5),
            RevitLengthUnits.ToMeters(System.Math.Min(cornerAFeet.Z, cornerBFeet.Z)),
            frame.LevelElevationMeters);
}
