/*
 * Caches the accepted checkpoint stored on the document's project information and decides when
 * that cached copy may be reused. The constructor subscribes to DocumentChanged, and each change
 * to this document can clear the cache before it is passed on to the receipt callback. Read reuses
 * the cached value only while that witness, the project-information identity and its native
 * version all agree. Dispose removes the handler.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>Owns the DocumentChanged subscription and freshness witness for accepted checkpoints.</summary>
internal sealed class RevitDrawingAcceptance : IDisposable
{
    private readonly Document _document;
    private readonly Autodesk.Revit.ApplicationServices.Application _application;
    private readonly Action<DocumentChangedEventArgs> _observeReceipts;
    private AcceptedCheckpoint? _checkpoint;
    private string? _informationUid;
    private Guid? _version;
    private bool _hasRead;
    /// <summary>
    /// Set only when Observe fails and never cleared, so from then on Read always goes back to
    /// storage.
    /// </summary>
    private bool _lostEvidence;
    private bool _disposed;

    internal RevitDrawingAcceptance(Document document, Action<DocumentChangedEventArgs> observeReceipts)
    {
        _document = document;
        _application = document.Application;
        _observeReceipts = observeReceipts;
        // The event is application-wide, which is why Observe filters by document and Dispose must
        // remove this handler.
        _application.DocumentChanged += Observe;
    }

    internal AcceptedCheckpoint? Read()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var information = _document.ProjectInformation;
        var version = AcceptedCheckpointStorage.NativeVersion(information);
        // If any check fails, the checkpoint is read again; a null native version never allows
        // reuse.
        if (!_lostEvidence
            && !_document.IsModifiable
            && _hasRead
            && version is not null
            && _informationUid == information.UniqueId
            && _version == version)
            return _checkpoint;
        var read = AcceptedCheckpointStorage.Read(_document);
        _checkpoint = read;
        _informationUid = information.UniqueId;
        _version = version;
        // A read taken while a transaction is open is returned but not reused, since its changes
        // may still be rolled back.
        _hasRead = !_document.IsModifiable;
        return read;
    }

    private void Observe(object? sender, DocumentChangedEventArgs change)
    {
        try
        {
            if (!RevitDocumentKeys.IsSameDocument(_document, change.GetDocument(), Log.Logger))
                return;
            var information = _document.ProjectInformation.Id;
            // Undo, redo and other non-commit operations, or any change to the project information
            // element, invalidate the cache.
            if (change.Operation != UndoOperation.TransactionCommitted
                || change.GetModifiedElementIds().Contains(information)
                || change.GetDeletedElementIds().Contains(information))
                _hasRead = false;
            _observeReceipts(change);
        }
        catch (Exception error)
        {
            _hasRead = false;
            _lostEvidence = true;
            Log.Warning(error, "[drawings] native acceptance cache lost its change witness");
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _hasRead = false;
        _application.DocumentChanged -= Observe;
    }
}
