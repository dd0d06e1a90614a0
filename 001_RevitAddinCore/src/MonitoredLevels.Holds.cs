using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// A level that monitors a linked model follows that model: FennoRa does not rename, move,
/// restamp or delete it. These are the holds and findings that rule gives the level provisioner.
/// </summary>
public static partial class MonitoredLevels
{
    /// <summary>The field the monitored-level findings file under.</summary>
    public const string MonitoredField = "monitored";

    /// <summary>The finding that keeps a monitoring level from being deleted, or null when it may go.</summary>
    public static InapplicableIntent? DeleteHold(string levelName, bool isMonitoringLinkElement)
        => isMonitoringLinkElement
            ? new InapplicableIntent(
                levelName, "existence", "deleted", "kept",
                $"The level '{levelName}' monitors a linked model, so Lanlafen AI does not delete it. Stop monitoring it in Revit to let the design remove it.",
                InapplicableIntent.SeverityMedium)
            : null;

    /// <summary>The finding for a story built on a monitoring level whose name or elevation differs from the design's.</summary>
    public static InapplicableIntent Disagreement(HeldLevel held)
    {
        var wanted = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"level '{held.Spec.Name.Value}' at {held.Spec.ElevationMeters}m");
        var standing = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"level '{held.Holder.Name}' at {held.Holder.ElevationMeters}m (monitors a linked model)");
        return new InapplicableIntent(
            held.Spec.DslName, MonitoredField, wanted, standing,
            $"The story '{held.Spec.DslName}' stands on level '{held.Holder.Name}', which monitors a linked model; Lanlafen AI does not rename, move or stamp it. Change the linked model, or stop monitoring the level in Revit.",
            InapplicableIntent.SeverityLow);
    }

    /// <summary>
    /// The updates split by the monitoring rule: updates of monitoring levels are refused with a
    /// finding; every other update is to apply; a monitoring level no update touches is settled
    /// on each update field.
    /// </summary>
    public static (IReadOnlyList<InapplicableIntent> Refused, IReadOnlyList<(string Story, string Field)> Settled, IReadOnlyList<LevelUpdate> ToApply)
        Split(IReadOnlyList<LevelUpdate> updates, IReadOnlyList<LevelState> observed)
    {
        System.ArgumentNullException.ThrowIfNull(updates);
        System.ArgumentNullException.ThrowIfNull(observed);
        var monitoring = observed.Where(level => level.IsMonitoringLinkElement).ToDictionary(level => level.ElementId);
        var refused = new List<InapplicableIntent>();
        var toApply = new List<LevelUpdate>();
        foreach (var update in updates)
        {
            if (!monitoring.ContainsKey(update.ElementId))
            {
                toApply.Add(update);
                continue;
            }
            refused.Add(new InapplicableIntent(
                update.CurrentName, LevelUpdateFindings.FieldOf(update.Kind), UpdateWanted(update), update.CurrentName,
                $"The level '{update.CurrentName}' monitors a linked model, so Lanlafen AI does not change it.",
                InapplicableIntent.SeverityLow));
        }
        var touched = updates.Select(update => update.ElementId).ToHashSet();
        var settled = monitoring.Values.Where(level => !touched.Contains(level.ElementId))
            .SelectMany(level => new[] { LevelUpdateFindings.NameField, LevelUpdateFindings.ElevationField, LevelUpdateFindings.StoryFlagField }
                .Select(field => (level.Name, field)))
            .ToList();
        return (refused, settled, toApply);
    }

    /// <summary>A monitoring level holds every field it drifted on and absorbs the drift as its baseline.</summary>
    public static LevelHold HoldOf(LevelHold drift, bool isMonitoringLinkElement)
        => isMonitoringLinkElement
            ? new LevelHold(LevelField.Name | LevelField.Elevation | LevelField.StoryFlag, Rebaseline: true)
            : drift;

    private static string UpdateWanted(LevelUpdate update) => update.Kind switch
    {
        LevelUpdateKind.Rename => update.NewName,
        LevelUpdateKind.SetBuildingStory => update.NewIsBuildingStory?.ToString() ?? string.Empty,
        _ => update.NewElevationMeters?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
    };
}
