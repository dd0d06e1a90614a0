using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Select by keys (the page's <c>select_request</c>): on Revit's main thread, each requested key is
/// resolved to its element in the active document, the resolved elements become Revit's selection
/// and are shown, and the counts of resolved and unresolved keys are reported back.
/// </summary>
public sealed class RevitSelectByKeysApplier : IExternalEventHandler
{
    private readonly Func<Document, string, ElementId?> _resolve;
    private readonly ILogger _log;
    private readonly ExternalEvent _event;
    private readonly object _gate = new();
    private IReadOnlyList<string>? _requested;

    /// <param name="resolve">A key's element in the document, or null when the key names none there.</param>
    public RevitSelectByKeysApplier(Func<Document, string, ElementId?> resolve, ILogger log, PayloadResources resources)
    {
        _resolve = resolve ?? throw new ArgumentNullException(nameof(resolve));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        ArgumentNullException.ThrowIfNull(resources);
        _event = ExternalEvent.Create(this);
        resources.Add(_event);
    }

    /// <summary>Raised after each request is applied, with how many keys resolved and how many did not.</summary>
    public Action<int, int>? SelectionReported { get; set; }

    /// <summary>The element ids the last request selected.</summary>
    public IReadOnlyList<ElementId> LastSelected { get; private set; } = [];

    public string GetName() => "Lanlafen AI select by keys";

    /// <summary>Keeps the newest request (an older one not yet applied is replaced) and asks Revit for its turn.</summary>
    public void RequestSelect(IReadOnlyList<string> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        lock (_gate) _requested = keys;
        _event.Raise();
        App.WakeRevitMessageLoop();
    }

    public void Execute(UIApplication app)
    {
        IReadOnlyList<string>? keys;
        lock (_gate)
        {
            keys = _requested;
            _requested = null;
        }
        if (keys is null) return;
        var uiDocument = app.ActiveUIDocument;
        var document = uiDocument is null ? null : App.ResolveActiveDocument(app);
        if (uiDocument is null || document is null || !ReferenceEquals(document, uiDocument.Document))
        {
            // Without the session's document active there is nothing the keys can name.
            _log.Warning("select: {Count} key(s) requested but the session's document is not the active one", keys.Count);
            SelectionReported?.Invoke(0, keys.Count);
            return;
        }
        var resolved = new List<ElementId>();
        var unresolved = 0;
        foreach (var key in keys.Distinct(StringComparer.Ordinal))
        {
            if (_resolve(document, key) is { } id && id != ElementId.InvalidElementId && document.GetElement(id) is not null)
            {
                if (!resolved.Contains(id)) resolved.Add(id);
            }
            else unresolved++;
        }
        // Nothing resolved leaves the user's selection as it was.
        if (resolved.Count > 0) SelectAndReveal(uiDocument, resolved, _log, "select");
        LastSelected = resolved;
        _log.Information("select: {Resolved} key(s) resolved, {Unresolved} not found in {Title}", resolved.Count, unresolved, document.Title);
        SelectionReported?.Invoke(resolved.Count, unresolved);
    }

    /// <summary>Makes <paramref name="elementIds"/> Revit's selection and brings them into view.</summary>
    public static void SelectAndReveal(UIDocument uiDocument, ICollection<ElementId> elementIds, ILogger log, string purpose)
    {
        ArgumentNullException.ThrowIfNull(uiDocument);
        ArgumentNullException.ThrowIfNull(elementIds);
        uiDocument.Selection.SetElementIds(elementIds);
        uiDocument.ShowElements(elementIds);
        log.Debug("{Purpose}: selected and showed {Count} element(s)", purpose, elementIds.Count);
    }
}
