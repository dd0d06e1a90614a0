namespace RevitAddin.Core;

/// <summary>
/// Who we believe made each element we still hold.
/// <para>
/// It follows additions and modifications observed after an accepted
/// checkpoint, and is wound down when it outgrows <see cref="Capacity"/> or
/// is lost: whatever it did not SEE it cannot tell apart. Until an accepted
/// checkpoint restates reality it answers "Unknown".
/// </para>
/// </summary>
public sealed class ChangeProvenanceLedger
{
    /// <returns>
    /// <see cref="ElementProvenance.Unknown"/> before an accepted checkpoint,
    /// or for an element no observed batch touched.
    /// </returns>
    public ElementProvenance Of(long elementId) => _known
        ? _touchedByPerson.Contains(elementId)
            ? ElementProvenance.TouchedByPerson
            : _madeByFennoRa.Contains(elementId) ? ElementProvenance.MadeByFennoRa : ElementProvenance.Unknown
        : ElementProvenance.Unknown;

    /// <summary>An accepted checkpoint restates reality (§6.1).</summary>
    public void CheckpointAccepted()
    {
        // Only the person set restarts here. Elements recorded as made by Lanlafen stay recorded
        // across checkpoints until Lose.
        _touchedByPerson.Clear();
        _known = true;
    }

    /// <summary>Attribute one batch. Mutations the engine rolled away happened to nothing, so they charge none.</summary>
    public void Observe(
        IReadOnlyCollection<long> added,
        IReadOnlyCollection<long> modified,
        bool rolledBack,
        bool byFennoRa)
    {
        ArgumentNullException.ThrowIfNull(added);
        ArgumentNullException.ThrowIfNull(modified);
        if (!_known || rolledBack) return;
        // A Lanlafen batch records only its additions, so its modifications attribute nothing. A
        // person's additions and modifications both count, and Of lets a person's touch outrank
        // Lanlafen's.
        if (byFennoRa) _madeByFennoRa.UnionWith(added); else _touchedByPerson.UnionWith(added.Concat(modified));
        // Past Capacity everything is forgotten, and Of answers Unknown until the next accepted
        // checkpoint.
        if (_madeByFennoRa.Count > Capacity || _touchedByPerson.Count > Capacity) Lose();
    }

    public void Lose()
    {
        _madeByFennoRa.Clear();
        _touchedByPerson.Clear();
        _known = false;
    }

    public const int Capacity = 20000;

    private readonly HashSet<long> _madeByFennoRa = new();
    private readonly HashSet<long> _touchedByPerson = new();
    private bool _known;
}
