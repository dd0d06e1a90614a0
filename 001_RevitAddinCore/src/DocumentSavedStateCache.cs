using System;
using System.Collections.Generic;

namespace RevitAddin.Core;

/// <summary>
/// One reading of whether an open document differs from its saved file.
/// </summary>
/// <remarks>
/// An unset sequence (0) says the state is unknown.
/// </remarks>
public sealed record DocumentSavedObservation(
    DocumentSaveState State,
    long Sequence,
    bool FennoRaAppliedSinceSave = false,
    bool SettledAfterSave = false);

/// <summary>
/// Tracks whether an open document differs from its saved file.
/// </summary>
/// <remarks>
/// The answer enters here as input rather than being read from the document, and only a
/// change gets a new sequence.
/// </remarks>
public sealed class DocumentSavedStateCache
{
    private readonly object _gate = new();
    private readonly Dictionary<string, DocumentSavedObservation> _documents =
        new(StringComparer.Ordinal);
    /// <summary>
    /// One counter is shared by every document, and it is incremented before use. The first reading
    /// gets 1, so 0 is never issued.
    /// </summary>
    private long _sequence;

    /// <summary>
    /// Records the host's present reading of a document, returning the previous
    /// observation unchanged when nothing differs from it.
    /// </summary>
    public DocumentSavedObservation Observe(
        string documentKey, bool hasPath, bool modified, bool? saveSucceeded = null,
        bool fennoRaApplied = false, bool settledAfterSave = false)
    {
        lock (_gate)
        {
            // This is null on a document's first reading, so nothing is carried over.
            var previous = _documents.GetValueOrDefault(documentKey);
            // A failed save leaves the state unconfirmed, and a reading without a save
            // result keeps it so until a later save settles it.
            var state = saveSucceeded == false
                ? DocumentSaveState.SaveUnconfirmed
                : !hasPath
                    ? DocumentSaveState.NeverSaved
                    : modified ? DocumentSaveState.NotSaved
                    : saveSucceeded is null && previous?.State == DocumentSaveState.SaveUnconfirmed
                        ? DocumentSaveState.SaveUnconfirmed
                        : DocumentSaveState.SavedLocally;

            // What Lanlafen AI applied, and what settled, since the last save are kept only
            // while the document is not saved locally and no save has just succeeded.
            var fennoRaAppliedSinceSave = state != DocumentSaveState.SavedLocally
                && saveSucceeded != true
                && (fennoRaApplied || previous?.FennoRaAppliedSinceSave == true);
            // && binds tighter than ||. An explicit settledAfterSave always sets the flag; a
            // carried-over one survives only while the document is not saved and no save has just
            // succeeded.
            var settledSinceSave = settledAfterSave
                || state != DocumentSaveState.SavedLocally
                && saveSucceeded != true
                && previous?.SettledAfterSave == true;

            // An unchanged reading returns the same instance with the same sequence. To consumers,
            // that means no change.
            if (previous is { } same && same.State == state
                && same.FennoRaAppliedSinceSave == fennoRaAppliedSinceSave
                && same.SettledAfterSave == settledSinceSave) return same;

            var next = new DocumentSavedObservation(
                state, ++_sequence, fennoRaAppliedSinceSave, settledSinceSave);
            _documents[documentKey] = next;
            return next;
        }
    }

    public DocumentSavedObservation Read(string documentKey)
    {
        lock (_gate)
        {
            // An unknown key is reported as SaveUnconfirmed with sequence 0 and is not stored.
            return documentKey is not null && _documents.TryGetValue(documentKey, out var observation)
                ? observation
                : new DocumentSavedObservation(DocumentSaveState.SaveUnconfirmed, 0);
        }
    }

    /// <summary>
    /// Drops one document's reading, for when it can no longer be paired with a live
    /// document.
    /// </summary>
    /// <remarks>
    /// A floating key like <c>doc:&lt;guid&gt;</c> is minted per open document instance, so
    /// letting it linger keeps a stale reading.
    /// </remarks>
    public void Forget(string documentKey)
    {
        lock (_gate)
        {
            // Removing a key that is not present does nothing.
            _documents.Remove(documentKey);
        }
    }

    /// <summary>
    /// Drops all readings, for when the channel identity they are filed under goes away.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            _documents.Clear();
        }
    }
}
