using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// The session's per-document state that outlives a pane: which project each document was bound to,
/// whether each document differs from its saved file, what holds the model, and the highlight.
/// </summary>
public sealed partial class App
{
    /// <summary>The project each open document was last bound to, by its save-invariant key.</summary>
    public static DocumentProjectMemory ProjectMemory { get; private set; } = new();

    /// <summary>Whether each open document differs from its saved file, by its save-invariant key.</summary>
    public static DocumentSavedStateCache DocumentSavedStates { get; private set; } = new();

    /// <summary>The binding stamp of the document the session is attached to; null when none.</summary>
    public static ProjectBindingData? CurrentBinding { get; set; }

    /// <summary>What keeps Lanlafen AI from changing the model right now.</summary>
    public static NativeHoldState CurrentNativeHold { get; private set; } = NativeHoldState.None;

    /// <summary>The elevation highlight's mode and changed set; null while the payload is stopped.</summary>
    public static HighlightController? Highlight { get; private set; }

    /// <summary>What the running payload holds of Revit (external events, overlays); released at Stop.</summary>
    public static PayloadResources Resources { get; private set; } = new();

    /// <summary>Select by keys on Revit's main thread; null while the payload is stopped.</summary>
    public static RevitSelectByKeysApplier? SelectByKeysApplier { get; private set; }

    /// <summary>The elements this session made or adopted, by their design keys; the pane and the appliers share it.</summary>
    public static BindingLedger Ledger { get; private set; } = new();

    /// <summary>
    /// How a design key names an element of a document, when the pane installs a fuller resolver
    /// (its GlobalId index behind the ledger); null: the ledger alone resolves keys.
    /// </summary>
    public static Func<Document, string, ElementId?>? KeyResolver { get; set; }

    /// <summary>The element a design key names in the document, or null when it names none there.</summary>
    public static ElementId? ResolveKey(Document document, string key)
    {
        if (KeyResolver is { } resolve) return resolve(document, key);
        return Ledger.TryResolveSourceName(key, out var id) && document.GetElement(new ElementId(id)) is not null
            ? new ElementId(id)
            : null;
    }

    // One slot each, filled by the newest pane.
    public static Action<string>? PaneDocumentSavedStateChanged { get; set; }
    public static Action<string, string>? PaneDocumentKeyRenamed { get; set; }
    public static Action<Document>? PaneStampUndoneOrRedone { get; set; }

    /// <summary>How long the session stays busy after the last pending work an apply pass observed.</summary>
    private static readonly TimeSpan BusyQuietPeriod = TimeSpan.FromSeconds(1);

    private static void StartSessionState()
    {
        ProjectMemory = new DocumentProjectMemory();
        DocumentSavedStates = new DocumentSavedStateCache();
        CurrentBinding = null;
        CurrentNativeHold = NativeHoldState.None;
        Highlight = new HighlightController();
        Resources = new PayloadResources();
        Ledger = new BindingLedger();
        SelectByKeysApplier = new RevitSelectByKeysApplier(ResolveKey, Log.Logger, Resources);
        HighlightApplier = new RevitHighlightApplier(Highlight, Ledger, Log.Logger, Resources);
        Busy = new BusyLatch(new SystemClock(), BusyQuietPeriod);
        StartPaneSession();
    }

    // The pane's part of the session (App.Pane.cs); a part not in the build starts nothing.
    static partial void StartPaneSession();
    static partial void StopPaneSession();

    private static void StopSessionState()
    {
        StopPaneSession();
        Highlight = null;
        HighlightApplier = null;
        Busy = null;
        ImportDocAvailable = false;
        ImportDocTitle = null;
        ImportDocIsEmpty = false;
        SelectByKeysApplier = null;
        KeyResolver = null;
        Resources.ReleaseAll();
        CurrentNativeHold = NativeHoldState.None;
        DocumentSavedStates.Clear();
        PaneDocumentSavedStateChanged = null;
        PaneDocumentKeyRenamed = null;
        PaneStampUndoneOrRedone = null;
    }

    public static void PublishNativeHold(NativeHoldState state) =>
        CurrentNativeHold = state ?? throw new ArgumentNullException(nameof(state));

    /// <summary>
    /// Reads whether <paramref name="document"/> differs from its saved file now (with a save's
    /// outcome when one just ended) and tells the pane when the reading changed.
    /// </summary>
    public static void CaptureDocumentSavedState(Document document, bool? saveSucceeded, bool fennoRaApplied, bool settledAfterSave)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (document.IsFamilyDocument) return;
        var key = RevitDocumentKeys.SaveInvariantKeyFor(document, Log.Logger);
        if (key is null) return;
        var before = DocumentSavedStates.Read(key);
        var after = DocumentSavedStates.Observe(
            key, !string.IsNullOrEmpty(document.PathName), document.IsModified, saveSucceeded, fennoRaApplied, settledAfterSave);
        if (!ReferenceEquals(before, after)) PaneDocumentSavedStateChanged?.Invoke(key);
    }

    /// <summary>Whether the open model can fill a design (a project document is open); the pane's import offer.</summary>
    public static bool ImportDocAvailable { get; private set; }

    /// <summary>The title of the model the import offer names; null when none is offered.</summary>
    public static string? ImportDocTitle { get; private set; }

    /// <summary>True when the offered model holds no model content (nothing to import).</summary>
    public static bool ImportDocIsEmpty { get; private set; }

    /// <summary>
    /// Publishes the offer to fill <paramref name="projectId"/>'s design (or the one the page picks)
    /// from <paramref name="document"/>: its title and whether it holds content. No project document,
    /// no offer.
    /// </summary>
    public static void PublishImportOffer(Document? document, string? projectId)
    {
        var available = document is { IsValidObject: true, IsFamilyDocument: false };
        ImportDocAvailable = available;
        ImportDocTitle = available ? document!.Title : null;
        ImportDocIsEmpty = available && RevitDocumentContentProbe.IsEmpty(document!);
        Log.Debug("[import] offer for {Project}: available={Available} empty={Empty}", projectId ?? "(picked)", available, ImportDocIsEmpty);
    }

    /// <summary>A document's key moved (its first Save As): what is kept under the old key follows it.</summary>
    public static void RenameDocumentKey(string oldKey, string newKey)
    {
        ProjectMemory.Rename(oldKey, newKey);
        Constraints?.RenameDocument(oldKey, newKey);
        Coordinator?.RenameDocumentKey(oldKey, newKey);
        ReadBaseline?.RenameIdentity(oldKey, newKey);
        PaneDocumentKeyRenamed?.Invoke(oldKey, newKey);
    }
}
