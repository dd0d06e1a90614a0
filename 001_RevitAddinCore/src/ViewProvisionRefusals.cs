namespace RevitAddin.Core;

using System.Globalization;

/// <summary>
/// The floor plans this host has been refused, and the rooms held on the levels from that
/// they will not be refused again, for as long as the answer cannot have changed: the open
/// document is the validity stamp. Both are forgotten the moment that stamp moves. It is a
/// deliberate forgetting rather than a re-check because re-asking the same question is not new
/// information: it is the same answer and the same warning, spent again.
/// </summary>
/// <remarks>
/// Level-level rather than plan-level, deliberately: one answer is held per level, together with
/// the situation it was given in.
/// </remarks>
/// <typeparam name="TDocument">
/// The opened document, for comparing it, so two jobs in two documents whose levels share
/// names are not taken for one another.
/// </typeparam>
public sealed class ViewProvisionRefusals<TDocument> where TDocument : class
{
    private readonly Func<TDocument, TDocument, bool> _sameDocument;

    /// <summary>
    /// This is null until the first call. Only Begin assigns it.
    /// </summary>
    private TDocument _document;
    /// <summary>
    /// One entry per level. A later Refuse for the same level overwrites both the situation and the
    /// reason.
    /// </summary>
    private readonly Dictionary<string, (string Situation, string Reason)> _refused;
    private readonly Dictionary<string, HashSet<string>> _heldRooms;

    /// <param name="sameDocument">
    /// Whether two references are to the same opened document, or <see langword="null"/> for
    /// object equality.
    /// </param>
    public ViewProvisionRefusals(Func<TDocument, TDocument, bool>? sameDocument = null)
    {
        // Without a comparer, this falls back to object.Equals(object, object). That uses the
        // document type's own Equals override if it has one, and reference identity otherwise.
        _sameDocument = sameDocument ?? Equals;
        _refused = new Dictionary<string, (string, string)>(StringComparer.Ordinal);
        _heldRooms = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Whether this level's floor plan has been refused in the given document, which forgets every
    /// answer once the document is not the one the answers were about.
    /// </summary>
    public bool HasRefused(TDocument document, string levelUid)
    {
        Begin(document);
        return _refused.ContainsKey(levelUid);
    }

    /// <summary>
    /// The reason this level's floor plan has been refused, for holding rooms to the same reason,
    /// or <see langword="null"/> when it has not. A level is recorded for the situation that
    /// refused it, so a refusal in a different situation is never spent on rooms it says nothing
    /// about.
    /// </summary>
    public string? HeldReason(TDocument document, string levelUid, string situation)
    {
        Begin(document);
        // A refusal recorded under another situation gives null, just as no refusal does, even
        // though HasRefused still reports the level as refused.
        return _refused.TryGetValue(levelUid, out var refusal) &&
            string.Equals(refusal.Situation, situation, StringComparison.Ordinal) ? refusal.Reason : null;
    }

    /// <summary>
    /// Holds a level's floor plan against any future ask, for the situation it was refused in, with
    /// the reason that will be given for it.
    /// </summary>
    public void Refuse(TDocument document, string levelUid, string situation, string reason)
    {
        Begin(document);
        _refused[levelUid] = (situation, reason);
    }

    /// <summary>
    /// Holds a room whose floor plan was refused, against being asked of again.
    /// </summary>
    public void HoldRoom(TDocument document, string levelUid, string roomName)
    {
        Begin(document);
        if (!_heldRooms.TryGetValue(levelUid, out var rooms))
        {
            // Room names compare ordinally, so holding the same name twice keeps one entry.
            _heldRooms[levelUid] = rooms = new HashSet<string>(StringComparer.Ordinal);
        }
        rooms.Add(roomName);
    }

    /// <summary>
    /// The levels holding rooms.
    /// </summary>
    public IReadOnlyCollection<string> LevelsHoldingRooms(TDocument document)
    {
        Begin(document);
        // This returns a copy, so callers can keep iterating it while Landed removes the levels it
        // lists.
        return [.. _heldRooms.Keys];
    }

    /// <summary>
    /// A view now provided for this level: its refusal is spent, and the rooms held against its
    /// floor plan are released and returned.
    /// </summary>
    public IReadOnlyCollection<string> Landed(TDocument document, string levelUid)
    {
        Begin(document);
        // Removing a level that was never refused does nothing.
        _refused.Remove(levelUid);
        // This hands back the set the map held, which the map no longer references. A level with
        // no held rooms gives a new empty set.
        return _heldRooms.Remove(levelUid, out var rooms) ? rooms : new HashSet<string>();
    }

    /// <summary>
    /// Forgets every refusal in the given document. Rooms already held are not forgotten here.
    /// </summary>
    public void ForgetRefusals(TDocument document)
    {
        Begin(document);
        // Held rooms survive this. They are released only by Landed or by a change of document.
        _refused.Clear();
    }

    /// <summary>
    /// The situation a floor plan was refused in, for deciding whether a refusal still holds: its
    /// level, its elevation, and the levels and plans that stand, in ordinal order.
    /// </summary>
    public static string Situation(string levelUid, double elevationFeet, IEnumerable<string> standing) =>
        levelUid + "@" + elevationFeet.ToString("R", CultureInfo.InvariantCulture) + "|" +
        string.Join(",", standing.Order(StringComparer.Ordinal));

    /// <summary>
    /// Why Revit declined a view that was asked of, said once, because once it is the held reason
    /// every later answer is given.
    /// </summary>
    public static string Reason(Exception refusal) =>
        NativeEffectRefusal.ReasonOf(refusal,
            "Nothing was changed, and the floor plan is asked again once this level, its elevation, or the levels and plans that stand change.");

    /// <summary>
    /// What a room held against its level's floor plan is reported as: a finding rather than a
    /// skipped create.
    /// </summary>
    public static InapplicableIntent HeldRoomFinding(string roomName, string levelName, string planRefusal) =>
        new(
            roomName,
            "create",
            NativeEffectRefusal.Requested(roomName, "room", create: true),
            "held until the floor plan of its level can be made",
            $"The floor plan for {levelName} was refused: {planRefusal}",
            "high");

    /// <summary>
    /// Every public instance member calls this before touching either map, so any call with another
    /// document clears all refusals and held rooms before it reads or writes anything. The first
    /// call adopts its document and clears maps that are still empty.
    /// </summary>
    private void Begin(TDocument document)
    {
        // The incoming document is passed first and the remembered one second. A comparer that is
        // not symmetric must expect that order.
        if (_document is not null && _sameDocument(document, _document))
        {
            return;
        }

        _document = document;
        _refused.Clear();
        _heldRooms.Clear();
    }
}
