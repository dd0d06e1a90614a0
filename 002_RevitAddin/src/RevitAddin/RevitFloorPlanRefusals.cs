using Autodesk.Revit.DB;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using Serilog;
using ILogger = Serilog.ILogger;
using Level = Autodesk.Revit.DB.Level;

namespace RevitAddin;

/// <summary>
/// The bookkeeping behind the room phase's statement that a refused level is not
/// retried until the sheet's plan or its elevation changes (DD-577/578): the
/// values that cover no model datum, the levels a person's edit left to try again
/// once, and the dropped carriers of values the creator can tell apart.
/// </summary>
internal sealed class RevitFloorPlanRefusals
{
    /// <summary>
    /// These are static, so they are shared by every instance. Until some Refuse sets
    /// refusalPending, person edits are not collected.
    /// </summary>
    private static Document? plansChangedDocument;
    private static bool refusalPending;

    private static bool SameDocument(Document left, Document? right)
    {
        return RevitDocumentKeys.IsSameDocument(left, right, Log.Logger);
    }

    /// <summary>
    /// Edits made by this add-in are ignored. The id list is only evaluated when it will be
    /// recorded. Switching documents discards ids collected for the previous one.
    /// </summary>
    internal static void ObserveChange(Document document, bool byFennoRa, Func<IEnumerable<long>> modified)
    {
        if (byFennoRa || !refusalPending)
        {
            return;
        }
        if (!SameDocument(document, plansChangedDocument))
        {
            changedByAPerson.Clear();
            plansChangedDocument = document;
        }
        changedByAPerson.UnionWith(modified());
    }

    /// <summary>The standing reason to hold a level's rooms, or <c>null</c> to try again.</summary>
    internal string? HeldReason(Document document, Level level)
    {
        // Pending person edits are consumed first, so an edited plan or level clears this
        // document's refusals before the held check.
        ForgetIfAPersonChangedAPlanOrLevel(document);
        return refusals.HasRefused(document, level.UniqueId)
            ? refusals.HeldReason(document, level.UniqueId, Situation(document, level))
            : null;
    }

    internal InapplicableIntent? HeldRoom(Document document, CreateRoomCommand room)
    {
        var level = RevitCreatorSupport.ResolveNearestLevel(document, room.LevelElevationMeters, room.LevelName);
        // Rooms whose level cannot be resolved, or whose level already has a plan, are never held.
        if (level is null || RevitCreatorSupport.FirstPlanForLevel(document, level.Id) is not null)
        {
            return null;
        }
        if (HeldReason(document, level) is not { } reason)
        {
            return null;
        }
        refusals.HoldRoom(document, level.UniqueId, room.SourceName);
        return ViewProvisionRefusals<Document>.HeldRoomFinding(room.SourceName, level.Name, reason);
    }

    internal void Refuse(Document document, Level level, string reason)
    {
        refusalPending = true;
        refusals.Refuse(document, level.UniqueId, Situation(document, level), reason);
    }

    internal void Landed(Document document, Level level)
    {
        // Released room names accumulate until TakeReleased drains them.
        released.AddRange(refusals.Landed(document, level.UniqueId));
    }

    /// <summary>
    /// A level whose held name is now free - because a plan was renamed off it,
    /// not only because one was provisioned - places its held rooms again in this
    /// same pass (DD-578). The level stays where a person put it, so its datum is
    /// still the one committed; its plan does not.
    /// </summary>
    internal void ReleaseLevelsWithAPlan(Document document)
    {
        foreach (var uniqueId in refusals.LevelsHoldingRooms(document))
        {
            if (document.GetElement(uniqueId) is Level level &&
                RevitCreatorSupport.FirstPlanForLevel(document, level.Id) is not null)
            {
                Landed(document, level);
            }
        }
    }

    internal string[] TakeReleased()
    {
        var result = released.ToArray();
        released.Clear();
        return result;
    }

    private void ForgetIfAPersonChangedAPlanOrLevel(Document document)
    {
        if (changedByAPerson.Count == 0 || !SameDocument(document, plansChangedDocument))
        {
            return;
        }
        // Ids are resolved in the current document; deleted elements resolve to nothing and do not
        // count. The set is cleared either way.
        if (changedByAPerson.Any(id =>
        {
            var element = document.GetElement(new ElementId(id));
            return element is ViewPlan or Level;
        }))
        {
            refusals.ForgetRefusals(document);
        }
        changedByAPerson.Clear();
    }

    /// <summary>
    /// The values that cover no model datum at the moment of saying so. Once
    /// something does, this stops interpreting that level: a datum's name is a
    /// person's argument, not an identity.
    /// </summary>
    private static string Situation(Document document, Level level)
    {
        // Each valid level contributes its UniqueId, "@", and its elevation. With "R" and the
        // invariant culture, an elevation of 3.5 always writes as 3.5, whatever the locale.
        // Moving, adding or removing a level or a plan view changes the situation.
        var levels = RevitCreatorSupport.LevelsOf(document)
            .Where(standing => standing.IsValidObject)
            .Select(standing => standing.UniqueId + "@" +
                standing.Elevation.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        var plans = RevitCreatorSupport.PlanViewsOf(document)
            .Where(plan => plan.IsValidObject)
            .Select(plan => plan.UniqueId);
        return ViewProvisionRefusals<Document>.Situation(level.UniqueId, level.Elevation, levels.Concat(plans));
    }

    private readonly ViewProvisionRefusals<Document> refusals = new(SameDocument);
    private readonly List<string> released = new();
    private static readonly HashSet<long> changedByAPerson = new();
}
