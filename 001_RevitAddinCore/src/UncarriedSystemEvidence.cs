using System.Text.Json;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// The model's Duct Systems may declare FennoRa_DuctSystem. The stamp lives on
/// the Revit Duct System and is shown for a design with a run in the network;
/// without one, the declaration is a finding, never a system created empty.
/// </summary>
public static class UncarriedSystemEvidence
{
    /// <summary>
    /// A normal temperature stamped as "0" does not count as a declaration.
    /// </summary>
    private const string Temperature = "FennoRa_DuctSystem_NormalTemperatureF";

    /// <summary>
    /// Declared systems keyed by their declared name. A system whose declaration
    /// no run of the model carries maps to its finding; a system that is carried,
    /// or declares nothing, maps to null.
    /// </summary>
    public static IReadOnlyDictionary<string, InapplicableIntent?> Of(ModelSnapshot model)
    {
        ArgumentNullException.ThrowIfNull(model);

        // System names compare ordinally, so names that differ only in case count as different
        // systems. A run counts only when it carries evidence and names a non-empty system.
        var carried = new HashSet<string>(
            ForwardTranslator.CommandsBySourceName(model)
                .Values.OfType<CreateMepCurveCommand>()
                .Where(run => run.SystemEvidence is not null && run.System?.Name is { Length: > 0 })
                .Select(run => run.System!.Name),
            StringComparer.Ordinal);

        var findings = new Dictionary<string, InapplicableIntent?>(StringComparer.Ordinal);
        foreach (var entity in model.Entities.Where(entity => entity.Type == "MepSystem"))
        {
            // Only named systems the design may have authored are judged.
            if (ForwardTranslator.ReadEntityData(entity).Data is MepSystem declared
                && declared.Name is { Length: > 0 } name
                && MepSystemOwnership.MayBeAuthored(declared))
            {
                // A system without the property set passes null to the plan.
                var plan = EvidencePsetStamps.Plan(
                    EvidencePsets.DuctSystem,
                    declared.PropertySets?.GetValueOrDefault("FennoRa_DuctSystem"));

                // TryAdd keeps the first declaration of a name. A later system with the same name
                // is ignored, even if its finding would differ.
                findings.TryAdd(
                    declared.Name,
                    Declares(plan) && !carried.Contains(declared.Name)
                        ? FindingFor(declared.Name)
                        : null);
            }
        }

        return findings;
    }

    /// <summary>
    /// Whether the plan declares anything: a refusal does, and so does at least one
    /// non-empty stamp — a normal temperature of "0" excepted. An absent plan
    /// declares nothing.
    /// </summary>
    public static bool Declares(EvidenceStampPlan? plan)
        => plan is not null
            && (plan.Refusal is not null
                || plan.Stamps.Any(stamp => stamp.Text.Length > 0 && (stamp.Parameter != Temperature || stamp.Text != "0")));

    /// <summary>
    /// Whether the run's evidence could not be judged on the element that
    /// carried it — a run placed outside its declared system, or a carrier whose
    /// read the model could not answer.
    /// </summary>
    public static bool Unjudged(CreateMepCurveCommand run, MepCurveLive live)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(live);

        // && binds tighter than ||. A run placed outside its system is unjudged only when its
        // evidence has no refusal, and an unreadable carrier is unjudged either way.
        return run.SystemEvidence is { Refusal: null } && live.OutsideItsSystem is not null
            || UnreadableEvidenceCarriers.Unjudged(run.SystemEvidence, live.SystemEvidence);
    }

    /// <summary>
    /// The finding for a run whose declared evidence went unjudged on the element
    /// that carried it — the system-mismatch finding where the run sits on another
    /// Revit system, else the unreadable-carrier finding on its Duct System.
    /// </summary>
    public static InapplicableIntent? UnjudgedOn(CreateMepCurveCommand run, MepCurveLive live)
    {
        // No finding unless the run is unjudged and its evidence declares something. Absent
        // evidence declares nothing.
        if (!Unjudged(run, live) || !Declares(run.SystemEvidence))
            return null;

        var system = run.System?.Name ?? string.Empty;
        // A run outside its system takes precedence over an unreadable carrier.
        return live.OutsideItsSystem is { } other
            ? OutsideItsSystem(run.SystemEvidence!, run.SourceName, system, other)
            : UnreadableEvidenceCarriers.FindingOn(
                run.SourceName,
                run.SystemEvidence,
                live.SystemEvidence,
                $"The Duct System '{system}'");
    }

    /// <summary>
    /// A run that Revit placed on a Duct System other than the one its declaration
    /// names. The finding names both systems and carries the plan's unwritable
    /// shape on the run's field.
    /// </summary>
    public static InapplicableIntent OutsideItsSystem(EvidenceStampPlan plan, string run, string designSystem, string revitSystem)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // An empty Revit system name is shown as "none".
        var placed = revitSystem.Length > 0 ? $"'{revitSystem}'" : "none";
        // The plan's unwritable finding is kept, but it is moved onto the run's field and lowered
        // to low severity.
        return plan.Unwritable(run, $"The run's Revit system is {placed}, a network apart from '{designSystem}'. The declaration is shown on '{designSystem}' and kept in the design and its IFC export; joining the networks in Revit carries it to this run.")
            with
        {
            Field = RunField,
            Severity = "low",
        };
    }

    private static InapplicableIntent FindingFor(string system) => new(
        Element: system,
        Field: Field,
        Requested: "the declared FennoRa_DuctSystem on its Revit Duct System",
        Actual: "not shown in Revit",
        Reason: $"The system '{system}' has no duct run, and Revit makes a Duct System only from its runs. The declaration is shown in Revit once a duct run names the system; until then it is kept in the design and its IFC export.",
        Severity: "low");

    /// <summary>
    /// This must stay declared above RunField. Static initializers run in text order, and RunField
    /// built from an unset Field would read just ".revit_system".
    /// </summary>
    public static string Field { get; } = EvidenceStampPlan.FieldOf("FennoRa_DuctSystem");

    /// <summary>
    /// The finding's field path for a run placed outside its declared system —
    /// the declared path's own `.revit_system` link.
    /// </summary>
    public static string RunField { get; } = Field + ".revit_system";
}
