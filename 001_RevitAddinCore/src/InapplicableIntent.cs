namespace RevitAddin.Core;

/// <summary>
/// A parameter intent the model correctly asked for and the LIVE Revit element refused. The
/// ApplicabilityGate absorbed the failed write and kept the element legal, but the MODEL never learned:
/// the batch returned warnings AFTER the refusal, and the model read those as advice it had free rein to
/// ignore. One instance per element field, so the model hears ONE fact per field and a batch that swallows
/// 20 refusals onto one street can never resurface as 20.
///
/// -- WHY Requested and Actual are TYPED -----------------------------------------------------------------
/// The same reasoning that keeps IMountingDirectiveProbe's contracts free of Revit types: these carry the
/// REQUESTED VALUE and the VALUE THAT RESULTED as structured strings, and a front end that rephrases
/// "this intent did not land" in its own prose rephrases honestly. Nothing here shapes Revit's own
/// exception text into message strings, which is exactly how a typo becomes a lie.
///
/// -- SEVERITY, and why it must carry load ----------------------------------------------------------------
/// "high" reaches EVERY call, because a line wall's Width and an ordinary wall's LocationCurve are not
/// cosmetic fields; "medium" rides along only with a mutation that actually succeeded, so a pure preflight
/// can never resurface one. ElementReadback's getter receives nothing but these three parameters, so
/// severity has no other way to reach the front end than as a field on this record.
///
/// -- REASON: WHY, not WHAT ------------------------------------------------------------------------------
/// Reason is the one field the model is meant to ACT on, so it states what the model should DO about a
/// refusal, not what went wrong. Observed failure this prevents: on a hosted family a Revit-owned-parameter
/// refusal once read as a request to recreate the family without Revit-owned parameters -- the exact
/// opposite of the supported answer (add the real family instance parameter, or set a compatible Type value).
///
/// Equality is VALUE equality. DuplicateIntentPolicy and the front end's per-call dedupe both key on it,
/// so changing a member changes what counts as "the same refusal".
/// </summary>
public sealed record InapplicableIntent(
    string Element,
    string Field,
    string Requested,
    string Actual,
    string Reason,
    string Severity = InapplicableIntent.SeverityHigh,
    double? ActualValue = null,
    string? Remediation = null,
    string? Missing = null)
{

    /// <summary>
    /// Severity is matched by exact ordinal string equality in DerivedCause and in the sink's
    /// PendingErrorKeys, so producers must use these constants rather than their own spelling.
    /// </summary>
    public const string SeverityHigh = "high";
    public const string SeverityMedium = "medium";
    public const string SeverityLow = "low";

    // WHY this names each value once: the ONE offer a refusal actually carries (Reason holds the prose) is
    // Remediation, a TYPED field the model can branch on. Most refusals carry none -- they are dead ends --
    // and the field stays null until a gate declares one.
    public const string PickLibraryFamily = "pick_library_family";
    /// <summary>
    /// These two are the only values Known accepts; a new token must also be added to the pattern
    /// in Known, or construction with it throws.
    /// </summary>
    public const string HostRefusedWrite = "host_refused_write";

    // WHY Remediation is guarded rather than a bare string: IntentApplicationContract keys its rule off
    // this field, so a value it does not know about would ship as a dead end instead of failing the build.
    // A wrong token is worse than none -- "$3400005" is mechanical but points nowhere. Prose is rejected
    // because the recurring break is a refusal being typed into a facet it is not guaranteed to fire off.
    private readonly string? _remediation = Known(Remediation);

    // WHY exactly seven, as a closed list: Cause must be a LEDGER THE FRONT END CAN TYPE AGAINST. The same
    // fact phrased two ways is what forced the TS log classifier off a prose regex once already, so the set
    // Cause can hold is fixed HERE and every later producer draws from it rather than coining a word. The
    // first five values are exactly the set IntentExecution's refusal tail already rephrases as causes;
    // capability_gap and not_applied are the two that tail never carried, which is why ResultSchema.cs and
    // this list must be changed together in ONE edit or the spelling disagrees.
    public const string CauseDependency = "dependency";
    public const string CauseRefusedByRevit = "refused_by_revit";
    public const string CauseMissingFamily = "missing_family";
    public const string CauseHostSetup = "host_setup";
    public const string CauseKeptHumanValue = "kept_human_value";
    public const string CauseCapabilityGap = "capability_gap";
    public const string CauseNotApplied = "not_applied";
    /// <summary>
    /// Must hold exactly the seven constants above; KnownCause checks membership with an ordinal
    /// comparer, so a value differing only in casing is rejected.
    /// </summary>
    public static readonly IReadOnlyList<string> Causes = ["dependency", "refused_by_revit", "missing_family", "host_setup", "kept_human_value", "capability_gap", "not_applied"];

    // WHY this cannot be an auto-property: Remediation must be the SAME property getter and init access where
    // the compiler demands one, and only a backing field lets the init guard name a known value. `init`
    // rather than `set` keeps Value-equality unchanged -- the two are equivalent for records.
    public string? Remediation
    {
        get => _remediation;
        // Runs Known on the positional argument and on any `with` or initializer assignment alike,
        // so no path stores an unknown token.
        init => _remediation = Known(value);
    }

    private static string? Known(string? remediation)
    {
        // Null passes through as "no offer"; any other string must equal one of the two tokens
        // exactly.
        if (remediation is not null and not (HostRefusedWrite or PickLibraryFamily))
            throw new ArgumentException(
                $"Remediation names a known token ({PickLibraryFamily}, {HostRefusedWrite}), not prose: {remediation}",
                nameof(remediation));
        return remediation;
    }

    // WHY nullable and DERIVED, not a required member: because 99% of InapplicableIntent construction and
    // every test's record literal sits in files outside the write slot, a member that had to be passed
    // explicitly would break the build everywhere. Null means "derive it", which keeps every existing
    // construction and every literal valid. The fallthrough order in DerivedCause IS the decision table.
    private readonly string? _cause;

    public string Cause
    {
        // An explicit Cause bypasses the table entirely. Record equality compares the backing
        // fields, so an explicit Cause equal to the derived one still makes two otherwise
        // identical intents unequal.
        get => _cause ?? DerivedCause;
        init => _cause = KnownCause(value);
    }

    // Each branch names the ledger value it derives. Prose is deliberately not a fallback: the ledger holds
    // exactly these seven (KnownCause), so a refusal matching no row is a gap in the TABLE and must be added
    // here, not softened into a word nothing downstream can branch on.
    private string DerivedCause
    {
        get
        {
            // WHY Missing is checked FIRST: a refusal that names an absent definition is a host setup
            // problem whatever offer or severity rides along with it.
            if (Missing is not null) return CauseHostSetup;
            // Remediation outranks Severity: a low-severity intent carrying HostRefusedWrite
            // derives refused_by_revit, not capability_gap.
            if (Remediation == PickLibraryFamily) return CauseMissingFamily;
            // IntentApplicationReadback stamps HostRefusedWrite exactly for Revit-reported read-only hosts,
            // so the typed token is the only trustworthy branch.
            if (Remediation == HostRefusedWrite) return CauseRefusedByRevit;
            // Any severity other than medium or low, including an unrecognised string, derives
            // not_applied.
            return Severity switch
            {
                SeverityMedium => CauseKeptHumanValue,
                SeverityLow => CauseCapabilityGap,
                _ => CauseNotApplied,                   // high: this capability does not apply here at all
            };
        }
    }

    private static string KnownCause(string cause)
    {
        // Null and empty strings fail here as well, since neither is in the list.
        if (!Causes.Contains(cause, StringComparer.Ordinal))
            throw new ArgumentException(
                $"Cause names a known token ({string.Join(", ", Causes)}), not prose: {cause}",
                nameof(cause));
        return cause;
    }

    /// <summary>
    /// Every sink table keys on this. Element "W1" and Field "Width" give "W1.Width", and two
    /// intents on the same field share a key even when their values differ.
    /// </summary>
    public string Key => $"{Element}.{Field}";
}

/// <summary>
/// The findings one front-end call drains, plus the field keys that ended the call CLEAN -- so the model
/// hears "that is fixed now" rather than the absence of a warning, which is the exact mistake this whole
/// structured surface exists to stop making.
///
/// WHY Cleared carries keys and not whole reports: a clear is ABSENCE ("this field verified this call"),
/// and a cleared field holds no refusal left to describe. Empty findings with a non-empty Cleared is the
/// healed-field signal in its pure form -- no warning was dropped, a fact was gained.
/// </summary>
public sealed record InapplicableIntentBatch(
    IReadOnlyList<InapplicableIntent> InapplicableIntents,
    IReadOnlyList<string> Cleared)
{
    /// <summary>
    /// A batch holding only Cleared keys is not empty, because the healed-field signal alone is
    /// content.
    /// </summary>
    public bool IsEmpty => InapplicableIntents.Count == 0 && Cleared.Count == 0;

    // WHY per-key versions and not an append cursor for Cleared: a clear is a 2-token
    // element.field key surrendering absence, while a refusal carries the whole offer. The same
    // surrendered key can be written and re-cleared entirely inside one call's parked window, so
    // "what was Cleared after the capture" could not distinguish the refusal from a later success;
    // a per-key version SUPERSEDES without surrendering the finding, and CurrentBatch computes the
    // set still standing against THIS registry.
    // WHY this is not a constructor parameter and not an init property: it is stamped exactly
    // ONCE, inside Drain, and every OTHER batch the system carries -- `CurrentBatch`'s own
    // construction, a test's record literal, a caller-built batch -- means "no ledger".
    // Nullable-and-stamped costs 186 construction sites nothing, where an Idle.Empty constant or a
    // fourth parameter would either hand the sink a parking space or rebuild every one of them.
    // `internal init` reaches Drain's initializer and nothing outside the assembly, so a literal cannot
    // forge the provenance CurrentBatch cross-checks.
    internal IReadOnlyDictionary<string, long>? Versions { get; init; }
}
