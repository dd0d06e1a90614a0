using Autodesk.Revit.DB;
using Parameter = Autodesk.Revit.DB.Parameter;
using RevitAddin.Core;
using RevitAddin.Core.Wire;

namespace RevitAddin;

/// <summary>The Revit seam of the project's stated survey frame — the document's Actual Location. Core decides what the frame is; this writes and reads the two numbers Revit computes from the saved internal-point record.</summary>
internal static class RevitSurveyFrame
{
    /// <summary>Whether the document carries a survey frame beyond Revit's own default. No geolocated CRS means what Revit itself computes from the site and internal-point definition — nothing the project stated, and no frame to write over it.</summary>
    internal static bool HasGeoCoordinateSystem(Document document) =>
        !string.IsNullOrEmpty(document.SiteLocation.GeoCoordinateSystemId) ||
        !string.IsNullOrEmpty(document.SiteLocation.GeoCoordinateSystemDefinition);

    /// <summary>Whether the parameter is one of the four consecutive built-in coordinate parameters.</summary>
    internal static bool IsCoordinateParameter(Parameter parameter) =>
        parameter.Id.Value is >= -1150194 and <= -1150191;

    /// <summary>The frame's Revit-native pose (feet) and orientation (radians).</summary>
    internal static double[] PositionValues(ProjectLocation location)
    {
        // This is the position of the internal origin (XYZ.Zero), in feet and radians. The handle
        // is disposed after it is read.
        using var position = location.GetProjectPosition(XYZ.Zero);
        return
        [
            position.EastWest,
            position.NorthSouth,
            position.Elevation,
            position.Angle
        ];
    }

    /// <summary>The document's frame, in SI.</summary>
    internal static SurveyFrame Read(Document document, IReadOnlyDictionary<string, string> stamp)
    {
        using var position = document.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
        return new SurveyFrame
        {
            EastingM = RevitLengthUnits.ToMeters(position.EastWest),
            NorthingM = RevitLengthUnits.ToMeters(position.NorthSouth),
            // Nothing is lost where Revit discarded the height: the stated one carries it.
            ElevationM = SurveyFrameCarrier.StatedHeight(RevitLengthUnits.ToMeters(position.Elevation), stamp),
            RotationRad = position.Angle
        };
    }

    /// <summary>Writes the frame as the document's Actual Location, where IFC export reads it at the IfcSite. The bearing is Counter Clockwise From East, which is exactly the signed, wrapped rotation IfcMapConversion carries.</summary>
    internal static void Write(Document document, SurveyFrame frame)
    {
        var location = document.ActiveProjectLocation;
        using var position = location.GetProjectPosition(XYZ.Zero);
        // A null stated elevation keeps Revit's current elevation rather than writing zero.
        // IEEERemainder wraps the angle into [-π, π]; for example, 3π/2 ≈ 4.712 becomes -π/2, and
        // exactly 2π becomes 0.
        using var revitPosition = new ProjectPosition(
            RevitLengthUnits.ToFeet(frame.EastingM),
            RevitLengthUnits.ToFeet(frame.NorthingM),
            frame.ElevationM is { } elevation ? RevitLengthUnits.ToFeet(elevation) : position.Elevation,
            // SetProjectPosition rejects ±2π exactly as rejected rather than reduced.
            Math.IEEERemainder(frame.RotationRad, 2 * Math.PI));
        location.SetProjectPosition(XYZ.Zero, revitPosition);
    }

    /// <summary>One carried frame per document. A carrier from another location describes another frame.</summary>
    internal static IReadOnlyDictionary<string, string>? ForActiveLocation(
        Document document, IReadOnlyDictionary<string, string>? stamp)
    {
        var carriedLocation = stamp?.GetValueOrDefault("ProjectLocation.unique_id");
        // The stamp passes through unchanged when it names no location or names the active one. In
        // the other branch carriedLocation is non-null, so stamp is non-null too.
        if (carriedLocation is null || carriedLocation == document.ActiveProjectLocation.UniqueId) return stamp;
        // The copy keeps every other key and drops only the three that describe the other
        // location's frame.
        var local = new Dictionary<string, string>(stamp!, StringComparer.Ordinal);
        local.Remove("project_context.survey_frame");
        local.Remove("ProjectLocation.measured_elevation_m");
        local.Remove("ProjectLocation.unique_id");
        return local;
    }

    /// <summary>The stamp carrying the frame Revit now places by — with the very Location this commit wrote, which no prior read could name yet.</summary>
    internal static IReadOnlyDictionary<string, string>? Stamp(
        Document document, IReadOnlyDictionary<string, string>? stamp, IEnumerable<ProjectCarrierWrite> recorded)
    {
        // Stamp is rebuilt only when this commit wrote a survey-frame carrier. In that case the
        // caller must pass a non-null stamp, because the copy below needs one.
        if (!recorded.Any(write => write.Carrier.Kind == ProjectCarrierKind.SurveyFrame)) return stamp;
        using var position = document.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
        return new Dictionary<string, string>(stamp!, StringComparer.Ordinal)
        {
            ["ProjectLocation.unique_id"] = document.ActiveProjectLocation.UniqueId,
            ["ProjectLocation.measured_elevation_m"] = RevitLengthUnits.ToMeters(position.Elevation)
                .ToString("R", System.Globalization.CultureInfo.InvariantCulture)
        };
    }

    /// <summary>Declares, for the carrier the host side could read — which is exactly the one this commit wrote — whether the stated frame grounds a height. Eastings and northings travel either way; this flag names the exporter's altitude.</summary>
    internal static void MarkForExport(Document document)
    {
        var stamp = RevitProjectInformation.ReadStamp(document);
        // With no stated frame, nothing is marked and no transaction is opened.
        if (stamp?.ContainsKey("project_context.survey_frame") != true) return;
        using var transaction = RevitDocumentWriteGuard.NewTransaction(document, FennoRaTransactionName.For(TransactionOp.Recovery, "IFC site placement"));
        // Short-circuiting means SetString runs only after a successful start. Any failure throws,
        // and disposing the uncommitted transaction rolls it back. "XYZ" means the frame grounds a
        // height; "XY" means only plan position.
        if (transaction.Start() != TransactionStatus.Started ||
            !SharedParameterStamping.SetString(document.ProjectInformation, "FennoRa_SiteSurveyFrameAxes",
                Read(document, stamp).ElevationM.HasValue ? "XYZ" : "XY") ||
            transaction.Commit() != TransactionStatus.Committed)
            throw new InvalidOperationException("Could not mark the IFC site placement as the design's survey frame.");
    }
}
