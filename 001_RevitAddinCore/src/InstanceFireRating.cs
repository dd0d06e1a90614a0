using System;

namespace RevitAddin.Core;

/// <summary>
/// Fire rating as an instance command field. This type reads the requested
/// hours from the element commands that carry the field. It also builds the
/// findings reported when the rating cannot be written, or when the
/// model's carrier parameter holds a value the add-in did not write.
/// </summary>
public static class InstanceFireRating
{
    /// <summary>The model field name of the fire rating.</summary>
    public const string Field = "fire_rating_hours";

    /// <summary>
    /// The command's requested rating in hours. A carrying command without
    /// a rating answers NaN. Commands whose element cannot carry a rating
    /// answer <c>null</c>.
    /// </summary>
    public static double? HoursOf(IElementCommand command) => command switch
    {
        CreateWallCommand wall => wall.FireRatingHours,
        CreateOpeningCommand opening => opening.FireRatingHours,
        CreateWallHostedCoveringCommand covering => covering.FireRatingHours,
        CreateFloorCommand floor => floor.FireRatingHours ?? double.NaN,
        CreateColumnCommand column => column.FireRatingHours ?? double.NaN,
        CreateBeamCommand beam => beam.FireRatingHours ?? double.NaN,
        CreateMemberCommand member => member.FireRatingHours ?? double.NaN,
        CreateRoofCommand roof => roof.FireRatingHours ?? double.NaN,
        CreateCeilingCommand ceiling => ceiling.FireRatingHours ?? double.NaN,
        _ => null,
    };

    /// <summary>
    /// The live carrier holds a value the add-in did not write. The
    /// person's edit is kept, and the finding names the requested
    /// <paramref name="target"/> beside it.
    /// </summary>
    public static InapplicableIntent HostOwnsItFinding(string sourceName, double target, FireRatingReading live)
        => KeptValueFinding(sourceName, Describe(target), live);

    /// <summary>
    /// The live carrier holds a value the add-in did not write. The finding
    /// names the design's hours beside it, or "(not recorded)" when there
    /// are none.
    /// </summary>
    public static InapplicableIntent UnreadableInRevitFinding(
        string sourceName,
        double? designHours,
        FireRatingReading live)
        => KeptValueFinding(sourceName, designHours is { } hours ? Describe(hours) : "(not recorded)", live);

    /// <summary>
    /// This is shared by both kept-value findings. requested arrives already as display text, so
    /// NaN or a missing value shows as its placeholder.
    /// </summary>
    private static InapplicableIntent KeptValueFinding(string sourceName, string requested, FireRatingReading live)
    {
        // Only an unreadable live value gets the instructions on what to type. Every other state,
        // including cleared, gets the generic kept-edit reason.
        var reason = live.State == FireRatingState.Unreadable
            ? $"Revit's FennoRa_FireRating holds \"{live.Text}\", which is not a duration in minutes or hours, so "
                + "FennoRa cannot incorporate it into the design; FennoRa kept it rather than overwrite a person's edit. "
                + "Type a plain number of minutes (for example 120), or an explicit value such as 2 hours, in "
                + "Revit"
            : "Revit's FennoRa_FireRating holds a value FennoRa did not write, a person's edit the design "
                + "has not incorporated yet; FennoRa kept it rather than overwrite it";

        // A cleared carrier reports "(cleared in Revit)". Any other state quotes the live text, so
        // text 90 reads "90" in quotes. Confidence is medium here and high for a failed write.
        return new InapplicableIntent(
            Element: sourceName,
            Field: Field,
            Requested: requested,
            Actual: live.State == FireRatingState.Cleared
                ? "(cleared in Revit)"
                : "\"" + live.Text + "\"",
            Reason: reason,
            Severity: "medium");
    }

    /// <summary>
    /// The rating could not be stored in the carrier parameter.
    /// </summary>
    public static InapplicableIntent CarrierWriteFailedFinding(string sourceName, double hours) => new(
        Element: sourceName,
        Field: Field,
        Requested: Describe(hours),
        Actual: "(not written)",
        Reason: "Revit could not store the requested rating in FennoRa_FireRating; check the parameter binding and write access before retrying",
        Severity: "high");

    /// <summary>
    /// Display text for a rating in hours; NaN reads as "(no rating)".
    /// </summary>
    public static string Describe(double hours) =>
        double.IsNaN(hours) ? "(no rating)" : FireRatingCarrier.Format(hours);
}

/// <summary>
/// One produced element whose measured size differs from its command's
/// size for a named field. The values are in meters. MeasuredMeters is NaN
/// when no size could be measured.
/// </summary>
public readonly record struct GeometrySizeMiss(
    string Field,
    double RequestedMeters,
    double MeasuredMeters);
