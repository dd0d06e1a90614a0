namespace RevitAddin.Core;

/// <summary>
/// Collects why an apply step's transaction rolled back: the host's errors (failure text and
/// failing element names) and FennoRa's own refusals, recorded into the innermost open step
/// scope so the step's result can carry the reason.
/// </summary>
public sealed class StepRollbackJournal
{
    private Scope? _current;

    /// <summary>Opens a step scope; disposing it returns to the enclosing one.</summary>
    public Scope Begin()
    {
        var scope = new Scope(this, _current);
        _current = scope;
        return scope;
    }

    /// <summary>Records a host error that forced a rollback inside the open step.</summary>
    public void Record(string description, IEnumerable<string> failingNames, Guid failureId)
    {
        var names = failingNames.ToList();
        _current?.Add(names.Count == 0 ? description : $"{description} ({string.Join(", ", names)})", revit: true);
        _current?.FailureIds.Add(failureId);
    }

    /// <summary>Records a write FennoRa refused itself inside the open step.</summary>
    public void RecordRefusedByFennoRa(string why) => _current?.Add(why, revit: false);

    public sealed class Scope : IDisposable
    {
        private readonly StepRollbackJournal _journal;
        private readonly Scope? _outer;
        private readonly List<string> _reasons = [];
        private bool _disposed;

        internal Scope(StepRollbackJournal journal, Scope? outer)
        {
            _journal = journal;
            _outer = outer;
        }

        /// <summary>The host failure definitions that forced a rollback in this step.</summary>
        public HashSet<Guid> FailureIds { get; } = [];

        public bool RevitRefused { get; private set; }

        public bool RefusedByFennoRa { get; private set; }

        internal void Add(string reason, bool revit)
        {
            _reasons.Add(reason);
            if (revit) RevitRefused = true;
            else RefusedByFennoRa = true;
        }

        /// <summary>The recorded reasons joined, or null when nothing rolled back.</summary>
        public string? Reason() => _reasons.Count == 0 ? null : string.Join("; ", _reasons);

        /// <summary>The result with the recorded reason, when it carries none of its own.</summary>
        public UpdateResult Explained(UpdateResult result) =>
            Reason() is not { } reason || result.HostReason is not null
                ? result
                : result with
                {
                    HostReason = reason,
                    RevitRefused = result.RevitRefused || RevitRefused,
                    RefusedByFennoRa = result.RefusedByFennoRa || RefusedByFennoRa,
                };

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (_journal._current == this) _journal._current = _outer;
        }
    }
}
