namespace RevitAddin.Core;

/// Session-scoped back-off for level re-elevation (<c>RevitLevelUpdater</c>). The updater may
/// re-answer the same demand on every reconcile pass, and each answer is a full transaction that
/// may roll back — an endless transaction loop. Consecutive rollbacks of identical work are the
/// signature of that loop; after <see cref="MaxConsecutiveFailures"/> of them the updater parks
/// until the work changes (a brand-new work key).
public sealed class LevelUpdateBudget
{
    // The streak is never cleared while the same work key repeats, so the Nth rollback parks and
    // nothing more is attempted; a brand-new work key resets it. Once parked, a drain that settles
    // grants ONE more attempt (see NoteDrainSettled); that attempt's rollback re-parks.
    private const int MaxConsecutiveFailures = 3;

    private int _consecutiveRollbacks;
    private bool _parked;
    private string? _lastWorkKey;
    private bool _settledReviveAvailable;

    /// Whether another attempt for this exact work is allowed. A new work key means the model's
    /// level demand changed: the parked state resets and a rollback streak starts afresh.
    public bool ShouldAttempt(string workKey)
    {
        // An empty key never replaces the last key, so it cannot reset a streak or unpark.
        if (!string.IsNullOrEmpty(workKey) && !string.Equals(workKey, _lastWorkKey, StringComparison.Ordinal))
        {
            _consecutiveRollbacks = 0;
            _parked = false;
            _lastWorkKey = workKey;
        }
        return !_parked;
    }

    /// Clear the streak, the parked state, the pending revive and the last work key, so the next
    /// attempt earns a fresh budget.
    public void Reset()
    {
        _consecutiveRollbacks = 0;
        _parked = false;
        _settledReviveAvailable = false;
        // Forgetting the key makes the next non-empty key count as new work.
        _lastWorkKey = null;
    }

    /// A drain settled while parked: grant ONE more full attempt — and only one. Returns whether the
    /// grant happened.
    public bool NoteDrainSettled()
    {
        // The revive is spent once, so a second settle while re-parked grants nothing.
        if (!_parked || !_settledReviveAvailable)
            return false;
        // The streak is kept at the limit, so the granted attempt's rollback re-parks at once.
        _consecutiveRollbacks = MaxConsecutiveFailures;
        _parked = false;
        _settledReviveAvailable = false;
        return true;
    }

    /// Record a finished attempt's outcome; returns true when this outcome is what crossed the
    /// budget (the caller logs once and then serves only the last-known status).
    public bool RecordOutcome(string workKey, LevelUpdateStatus status)
    {
        // Any non-rollback outcome breaks the streak, whatever the key.
        if (status != LevelUpdateStatus.RolledBack)
        {
            _consecutiveRollbacks = 0;
            return false;
        }
        // A rollback with no key is not counted toward parking.
        if (string.IsNullOrEmpty(workKey))
            return false;
        _consecutiveRollbacks++;
        // Rollbacks past the limit return false, so the caller logs exactly once per parking.
        // Example: rollbacks 1 and 2 return false, and the third parks and returns true.
        if (_parked || _consecutiveRollbacks < MaxConsecutiveFailures)
            return false;
        _parked = true;
        // Arms the single revive that NoteDrainSettled may grant, only for the streak's first parking.
        _settledReviveAvailable = _consecutiveRollbacks == MaxConsecutiveFailures;
        return true;
    }
}
