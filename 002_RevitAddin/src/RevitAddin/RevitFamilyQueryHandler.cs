/*
 * Queues bridge messages from the widget and answers them on the Revit thread inside
 * external-event turns: family picks, family-library reads, body measurements, drawing inventory,
 * PDF export and native drawing creation. Enqueue stores the raw message, raises the bound event
 * and wakes the message loop; Execute drains the queue, sends each decoded message through Resolve
 * by kind and host_kind, and posts the encoded answer to PostToWidget. Drawing creation crosses
 * the queue twice: the first pass checks the session document and starts a background permit
 * request, and the permit re-enqueues the message with a PreparedDrawing. The second pass creates
 * the drawing, and a background task records the outcome with the service before posting it.
 * _drawingOutstanding counts drawing requests from QueueDrawing until they are refused or
 * completed, capped at 16.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>Answers loadable-family picks and family-library discovery on the Revit thread.</summary>
public sealed class RevitFamilyQueryHandler : IExternalEventHandler, IDisposable
{
    private readonly ILogger _log;
    /// <summary>
    /// Written from any thread (Enqueue and the permit task) but only dequeued inside Execute, so
    /// all document work stays on the Revit thread.
    /// </summary>
    private readonly ConcurrentQueue<QueuedHostRequest> _pending = new();
    private readonly ClosablePicks _picks = new();
    /// <summary>
    /// Null until Bind; requests enqueued before then stay queued without a raise.
    /// </summary>
    private ExternalEvent? _event;
    private RevitDrawingRequestHandler? _drawingHandler;
    /// <summary>
    /// Incremented in QueueDrawing; the paths that end a drawing request decrement it: the cap
    /// refusal, a document mismatch before preparation, a permit failure, or the finally of
    /// CompleteDrawingAsync.
    /// </summary>
    private int _drawingOutstanding;
    /// <summary>
    /// Read from App on every access rather than cached, so each library read uses the current
    /// budget.
    /// </summary>
    private static TimeSpan LibraryReadBudget => App.FamilyLibraryReadBudget;

    /// <summary>
    /// Receives encoded result strings; while null, results are computed but silently dropped.
    /// </summary>
    public Action<string>? PostToWidget { get; set; }

    /// <summary>
    /// Fires after every library read that reached the reader, including reads that are then
    /// answered as not_loaded.
    /// </summary>
    public Action? OnFamilyLibraryQueried { get; set; }

    public ClosablePicks Picks => _picks;

    public RevitFamilyQueryHandler(ILogger log) => _log = log ?? throw new ArgumentNullException(nameof(log));

    public void Bind(ExternalEvent externalEvent) => _event = externalEvent;

    public bool HasWaitingRequests => !_pending.IsEmpty;

    public string GetName() => "Lanlafen AI family-library/pick";

    /// <summary>
    /// Decodes only to spot provision_drawing; unlike Execute, a decode exception here propagates
    /// to the caller and nothing is queued.
    /// </summary>
    public void Enqueue(string rawMessage)
    {
        var envelope = HostBridge.Decode(rawMessage);
        if (envelope.Kind == "host_query" && HostKindOf(envelope.Payload) == "provision_drawing")
        {
            // Drawing requests go through QueueDrawing so they count against the outstanding cap.
            QueueDrawing(rawMessage, envelope);
            return;
        }
        // Non-drawing messages are queued raw with no PreparedDrawing and are decoded again in
        // Execute.
        EnqueuePrepared(new QueuedHostRequest(rawMessage, null));
    }

    private void EnqueuePrepared(QueuedHostRequest request)
    {
        // Enqueue before raising so the turn the raise triggers already sees the request.
        _pending.Enqueue(request);
        if (_event is null) return;
        _event.Raise();
        App.WakeRevitMessageLoop();
    }

    /// <summary>Drains the queue in one external-event turn. Raises once more when it stopped
    /// early with requests still waiting.</summary>
    public void Execute(UIApplication app)
    {
        // The queue holds raw strings, so each message is decoded again here.
        while (_pending.TryDequeue(out var queued))
        {
            BridgeEnvelope request;
            try { request = HostBridge.Decode(queued.Raw); }
            // One malformed bridge message must not drop the entire drained external-event batch.
            catch (Exception decodeError)
            {
                _log.Warning(decodeError, "[family] could not decode bridge message");
                continue;
            }

            // Drawing creation is two-phase: the service permit is obtained off the Revit thread
            // before the document is touched.
            if (request.Kind == "host_query" && HostKindOf(request.Payload) == "provision_drawing"
                && queued.Drawing is null)
            {
                // First phase only starts the permit request; the message is not re-queued here,
                // because PrepareDrawingAsync re-enqueues it with the permit. The turn then ends,
                // re-raising only if other requests are waiting.
                BeginDrawingPreparation(app, queued.Raw, request);
                if (_pending.IsEmpty) return;
                _event?.Raise();
                App.WakeRevitMessageLoop();
                return;
            }

            try
            {
                // queued.Drawing is non-null only on the second pass of a drawing request.
                var resolved = Resolve(app, request, queued.Drawing);
                // A second-pass drawing result is handed to the background completion, which posts
                // it only after the service has recorded it; every other answer is posted
                // immediately.
                if (queued.Drawing is { } drawing && resolved is NativeDrawingResult nativeResult)
                    _ = Task.Run(() => CompleteDrawingAsync(request, drawing, nativeResult));
                else
                    PostToWidget?.Invoke(HostBridge.Encode(HostBridge.Result(request.Id, resolved)));
            }
            catch (Exception error)
            {
                _log.Error(error, "[family] resolve failed for {Kind} {Id}", request.Kind, request.Id);
                // Builds a typed error per host_kind so the widget still gets an answer of the
                // expected shape; pick requests and unrecognised host kinds get an empty pick
                // result.
                object fallback = request.Kind == "host_query"
                    ? HostKindOf(request.Payload) switch
                    {
                        "family_body_bounds" => RevitFamilyBodyMeasurement.Error(
                            "The family body measurement failed: " + error.Message),
                        "drawing_inventory" => RevitDrawingInventory.Error(
                            "Native drawing inventory failed: " + error.Message),
                        "export_drawing_pdf" => RevitDrawingPdfQuery.Error(
                            "Native PDF export failed: " + error.Message),
                        "provision_drawing" => NativeDrawingResult.Refused(
                            "Native drawing creation failed: " + error.Message,
                            queued.Drawing?.Permit.Drawing),
                        _ => FamilyPickResult.Empty,
                    }
                    : FamilyPickResult.Empty;
                // Posting the fallback can throw too; catching it keeps the rest of the batch
                // draining.
                try
                {
                    if (queued.Drawing is { } drawing && fallback is NativeDrawingResult nativeResult)
                        _ = Task.Run(() => CompleteDrawingAsync(request, drawing, nativeResult));
                    else
                        PostToWidget?.Invoke(HostBridge.Encode(
                            HostBridge.Result(request.Id, fallback)));
                }
                catch (Exception postError)
                {
                    _log.Error(postError, "[family] could not post fallback result");
                }
            }
            finally
            {
                // Runs for every decoded request, picks or not, after its answer has been posted
                // or handed to the background completion.
                _picks.Finished(request.Id);
            }
            // Creation is one operation per external-event turn; drawings never share a drain
            // pass with another request.
            if (HostKindOf(request.Payload) == "provision_drawing")
                break;
        }
        // Stopped early: raise again so the remainder drains in a later turn.
        if (!_pending.IsEmpty)
        {
            // Raise and wake as in EnqueuePrepared, so the remainder drains in a later turn.
            _event?.Raise();
            App.WakeRevitMessageLoop();
        }
    }

    /// <summary>
    /// Public entry that reads the library of the active document, with no session matching.
    /// </summary>
    public object ResolveHostFamilyLibrary(UIApplication app)
    {
        ArgumentNullException.ThrowIfNull(app);
        return ReadHostFamilyLibrary(app.ActiveUIDocument?.Document);
    }

    /// <summary>The time-bounded family-library read; the budget is linked to the session guard
    /// when one is active.</summary>
    private object ReadHostFamilyLibrary(Document? document)
    {
        // With an active guard the budget is linked to it, so aborting the session also cancels
        // the read; otherwise a plain source cancels once the budget elapses. Either way it is
        // disposed when the method returns.
        using var scope = App.CurrentGuard?.LinkedTimeout(LibraryReadBudget)
            ?? new CancellationTokenSource(LibraryReadBudget);
        return ResolveHostFamilyLibrary(document, scope.Token);
    }

    /// <summary>Token-parameterised core. The decision itself lives in
    /// <see cref="FamilyLibraryQueryAnswer"/>.</summary>
    internal object ResolveHostFamilyLibrary(Document? familyDoc, CancellationToken token)
    {
        // Only a project document counts as loaded; a null document or a family document answers
        // empty without reading.
        var loaded = familyDoc is not null && !familyDoc.IsFamilyDocument;
        if (!loaded)
            return new EmptyHostResult(); // not_loaded with an empty-but-present shape

        // The reader gets the token and may return a partial library once it is cancelled.
        var library = RevitFamilyLibraryReader.Read(familyDoc!, token);
        OnFamilyLibraryQueried?.Invoke();
        // loaded is always true at this point, so the outcome turns on whether the token was
        // cancelled during the read.
        if (FamilyLibraryQueryAnswer.Decide(loaded, token.IsCancellationRequested)
            == FamilyLibraryAnswer.NotLoaded)
        {
            // Never answer "loaded" over a short library: the agent would read it as the whole set.
            _log.Warning("[family] family-library read stopped early (its {Seconds}-second budget " +
                "spent, or the session aborted) — answering not_loaded rather than a SHORT " +
                "library the agent would read as the whole set. The sweep will POST the " +
                "complete library for the next turn.", LibraryReadBudget.TotalSeconds);
            return new EmptyHostResult();
        }
        // Serialises then parses back into a JsonNode, so the answer is handed to
        // HostBridge.Result as a JSON tree rather than a string.
        return JsonNode.Parse(FamilyLibrarySerializer.Serialize(library))!;
    }

    /// <summary>
    /// Routes a decoded request by kind and host_kind after binding it to the document of the
    /// matching session.
    /// </summary>
    private object Resolve(UIApplication app, BridgeEnvelope request, PreparedDrawing? drawing)
    {
        // Bind the request to the document of the matching session.
        var document = RevitSessionDocument.Resolve(
            app.ActiveUIDocument?.Document, App.CurrentReverseSession, request.Payload);
        // A mismatch gets a typed error per host_kind; for provision_drawing the refusal is
        // flagged DefinitiveNoEffect, because nothing was created.
        if (document is null)
        {
            return request.Kind == "host_query"
                ? HostKindOf(request.Payload) switch
                {
                    "drawing_inventory" => RevitDrawingInventory.Error(
                        "The native query does not match the active session and document."),
                    "export_drawing_pdf" => RevitDrawingPdfQuery.Error(
                        "The native query does not match the active session and document."),
                    "provision_drawing" => NativeDrawingResult.Refused(
                        "The native query does not match the active session and document.",
                        drawing?.Permit.Drawing) with { DefinitiveNoEffect = true },
                    "family_body_bounds" =>
                        RevitFamilyBodyMeasurement.Error(
                            "The native query does not match the active session and document."),
                    _ => (object)new EmptyHostResult(),
                }
                : FamilyPickResult.Empty;
        }
        if (request.Kind == "host_query" && HostKindOf(request.Payload) == "provision_drawing")
            return ResolveDrawing(document, request.Payload, drawing);
        if (request.Kind == "host_query" && HostKindOf(request.Payload) == "drawing_inventory")
            return RevitDrawingInventory.Query(document, request.Payload);
        if (request.Kind == "host_query" && HostKindOf(request.Payload) == "export_drawing_pdf")
            return RevitDrawingPdfQuery.Query(document, request.Payload);
        if (request.Kind == "host_query" && HostKindOf(request.Payload) == "family_body_bounds")
        {
            // The index is used only when its Ready task has completed; otherwise null is passed,
            // so the measurement does not wait for indexing.
            var index = App.FamilyLibraryIndex is { Ready.IsCompleted: true } idx
                ? idx.Current : null;
            // The loader is built per request; its document factory returns this resolved
            // document, and each guard call creates a fresh dialog-cancel guard.
            return RevitFamilyBodyMeasurement.Query(document, request.Payload, index,
                new RevitLibraryFamilyLoader(() => document,
                    () => new RevitDialogCancelGuard(app, _log,
                        "[family-libraries] load"),
                    _log,
                    () => null,
                    null));
        }
        if (request.Kind == "host_query" && HostKindOf(request.Payload) == "family_library")
            return ReadHostFamilyLibrary(document);
        // An unrecognised host_kind also reaches this line and gets an empty pick result rather
        // than EmptyHostResult.
        if (request.Kind != "pick_request") return FamilyPickResult.Empty;

        // Example: category "Doors" with identities for two door types reads every door type and
        // keeps only those matching; with no match the list is empty, not all doors.
        var narrowing = ResolveNarrowing(request.Payload);
        IReadOnlyList<FamilyTypeItem> families;
        if (CategoryFromName(narrowing.CategoryName) is { } category)
        {
            families = RevitFamilyTypeReader.Read(document, category);
            // Category and, when given, the type-level identities.
            if (narrowing.Identities.Count > 0)
                families = FamilyTypeIdentityFilter.Apply(families, narrowing.Identities, fallbackToAllOnNoMatch: false);
        }
        // Whole-project fallback narrowed by identities; never a pick of every family.
        else if (narrowing.Identities.Count > 0)
            families = FamilyTypeIdentityFilter.Apply(
                RevitFamilyTypeReader.Read(document, null), narrowing.Identities, fallbackToAllOnNoMatch: false);
        else
        {
            _log.Information("[family] no narrowing signal for pick; returning empty (never all families)");
            return FamilyPickResult.Empty;
        }
        // An empty candidate list answers empty without showing a dialog.
        if (families.Count == 0) return FamilyPickResult.Empty;

        // At least one candidate exists here; an auto-answer returns without opening the picker.
        var decision = FamilyPickPolicy.Decide(families);
        if (decision.IsAutoAnswered)
        {
            _log.Debug("[family] auto-answered pick with {Name}", decision.AutoAnswer!.Name);
            return FamilyPickResult.Of(decision.AutoAnswer);
        }

        // Blocks the Revit thread on the picker window owned by the main window; a null pick means
        // the user cancelled and yields an empty result.
        var picked = FamilyPickerWindow.Pick(_picks, request.Id, document, decision.Candidates,
            FamilyOf(narrowing), TitleOf(request.Payload), app.MainWindowHandle, _log);
        _log.Information("[family] user picked {Name}", picked?.Name ?? "(canceled)");
        return picked is null ? FamilyPickResult.Empty : FamilyPickResult.Of(picked);
    }

    /// <summary>Reads the request's category/ifc_type filter and items into a narrowing.</summary>
    private static NarrowingResult ResolveNarrowing(JsonElement payload)
    {
        // Without a filter object, filter is the default (undefined) element, so both filter
        // strings come back null.
        var filter = payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("filter", out var f) ? f : default;
        var category = StringProp(filter, "category");
        var ifcType = StringProp(filter, "ifc_type");
        return FamilyTypePickNarrowing.Resolve(category, ifcType, ParseItems(payload));
    }

    /// <summary>
    /// Each array entry contributes four strings, null where missing or not a string; a missing or
    /// non-array items property yields an empty list.
    /// </summary>
    private static IReadOnlyList<FamilyTypeIntent> ParseItems(JsonElement payload)
    {
        var items = new List<FamilyTypeIntent>();
        if (payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("items", out var arr)
            && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in arr.EnumerateArray())
            {
                items.Add(new FamilyTypeIntent(
                    StringProp(item, "category"), StringProp(item, "ifc_type"),
                    StringProp(item, "family"), StringProp(item, "type_name")));
            }
        }
        return items;
    }

    /// <summary>The picker's subtitle family: only an unambiguously single family (a multi-family
    /// set must never show a wrong name).</summary>
    private static string? FamilyOf(NarrowingResult narrowing)
    {
        // Compares the first element of each identity case-insensitively; example: "Door A" and
        // "door a" collapse to one and return "Door A", while "Door A" and "Door B" return null.
        var families = narrowing.Identities.Select(i => i.Item1).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return families.Count == 1 ? families[0] : null;
    }

    /// <summary>Resolves an app category name ("Doors") to its Revit category.</summary>
    private static BuiltInCategory? CategoryFromName(string? name) => name?.Trim().ToLowerInvariant() switch
    {
        "windows" => BuiltInCategory.OST_Windows,
        "doors" => BuiltInCategory.OST_Doors,
        "walls" => BuiltInCategory.OST_Walls,
        "floors" => BuiltInCategory.OST_Floors,
        "ceilings" => BuiltInCategory.OST_Ceilings,
        "roofs" => BuiltInCategory.OST_Roofs,
        "railings" => BuiltInCategory.OST_StairsRailing,
        "stairs" => BuiltInCategory.OST_Stairs,
        "ramps" => BuiltInCategory.OST_Ramps,
        "columns" or "structural columns" => BuiltInCategory.OST_StructuralColumns,
        "structural framing" => BuiltInCategory.OST_StructuralFraming,
        "structural foundations" => BuiltInCategory.OST_StructuralFoundation,
        "furniture" => BuiltInCategory.OST_Furniture,
        "casework" => BuiltInCategory.OST_Casework,
        "plumbing fixtures" => BuiltInCategory.OST_PlumbingFixtures,
        "lighting fixtures" => BuiltInCategory.OST_LightingFixtures,
        "air terminals" => BuiltInCategory.OST_DuctTerminal,
        "generic models" => BuiltInCategory.OST_GenericModel,
        _ => null,
    };

    /// <summary>
    /// Diagnostic probe: reads the family types for window, door, column and unfiltered queries
    /// and logs counts, defaults and whether the pick would auto-answer (one-or-zero candidate)
    /// or show the dialog (several), via the <see cref="FamilyPickPolicy"/>.
    /// </summary>
    public static void ProbeAndLog(Document doc, ILogger log)
    {
        // Each of the four probes reads types, the default id and the policy decision
        // independently; it only logs and changes nothing.
        ArgumentNullException.ThrowIfNull(doc);
        foreach (var (label, category) in new[]
        {
            ("Windows", (BuiltInCategory?)BuiltInCategory.OST_Windows),
            ("Doors", BuiltInCategory.OST_Doors),
            ("StructuralColumns", BuiltInCategory.OST_StructuralColumns),
            ("(all)", null),
        })
        {
            var families = RevitFamilyTypeReader.Read(doc, category);
            var defaultId = RevitFamilyTypeReader.DefaultId(doc, category);
            var decision = FamilyPickPolicy.Decide(families);
            log.Debug("[family-probe] {Label}: {Count} families, default={Default}, decision={Decision} -> {Pick}",
                label, families.Count, defaultId ?? "(none)",
                decision.IsAutoAnswered ? "auto-answer" : "user-pick",
                decision.AutoAnswer?.Name ?? families.FirstOrDefault()?.Name ?? "(none)");
        }
    }

    /// <summary>
    /// Falls back to "Pick a family" when title is missing or not a string, e.g. {"title": 5}.
    /// </summary>
    private static string TitleOf(JsonElement payload) => StringProp(payload, "title") ?? "Pick a family";
    private static string? HostKindOf(JsonElement p) => StringProp(p, "host_kind");

    /// <summary>
    /// Null unless the element is an object holding that property as a JSON string; numbers and
    /// booleans are not converted.
    /// </summary>
    private static string? StringProp(JsonElement payload, string name) =>
        payload.ValueKind == JsonValueKind.Object
        && payload.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>
    /// Passed through unchanged to the drawing handler on each drawing resolve.
    /// </summary>
    internal Func<NativeDrawingActivity?>? DrawingActivity { get; set; }

    /// <summary>
    /// Disposes the drawing handler only if it was ever created.
    /// </summary>
    public void Dispose() => _drawingHandler?.Dispose();

    /// <summary>
    /// Created lazily on first use.
    /// </summary>
    private RevitDrawingRequestHandler DrawingHandler => _drawingHandler ??= new(_log);

    private NativeDrawingResult ResolveDrawing(Document document, JsonElement payload, PreparedDrawing? prepared)
    {
        return DrawingHandler.Resolve(document, payload, prepared, DrawingActivity);
    }

    private void QueueDrawing(string raw, BridgeEnvelope envelope)
    {
        // Increments first and backs out when over the cap; example: a 17th waiting request raises
        // the count to 17, drops it back to 16 and is refused at once.
        const int maxOutstanding = 16;
        if (Interlocked.Increment(ref _drawingOutstanding) > maxOutstanding)
        {
            Interlocked.Decrement(ref _drawingOutstanding);
            PostDrawing(envelope, NativeDrawingResult.Refused("Too many native drawing requests are waiting."));
            return;
        }
        // Queued without a permit; its first pass in Execute starts preparation.
        EnqueuePrepared(new QueuedHostRequest(raw, null));
    }

    private void BeginDrawingPreparation(UIApplication app, string raw, BridgeEnvelope envelope)
    {
        // The session is captured here and handed to the preparation task, which uses it for the
        // permit.
        var session = App.CurrentReverseSession;
        var document = RevitSessionDocument.Resolve(app.ActiveUIDocument?.Document, session, envelope.Payload);
        if (document is null)
        {
            Interlocked.Decrement(ref _drawingOutstanding);
            PostDrawing(envelope, NativeDrawingResult.Refused(
                "The drawing request no longer belongs to the active native document."));
            return;
        }
        // Fire-and-forget: PrepareDrawingAsync catches its own failures and posts a refusal.
        _ = Task.Run(() => PrepareDrawingAsync(raw, envelope, session!));
    }

    private async Task PrepareDrawingAsync(string raw, BridgeEnvelope envelope, ReverseSession session)
    {
        try
        {
            // Parsing and policy validation run before the service is contacted; either failure
            // lands in the catch as a refusal.
            var request = RevitDrawingRequestHandler.ParseRequest(envelope);
            var policyError = NativeDrawingPolicy.Validate(request.Drawing);
            if (policyError is not null) throw new InvalidOperationException(policyError);
            // The permit request is abandoned after 30 seconds, which also ends up as a refusal.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var permit = await session.Client.RequestNativeDrawingPermitAsync(
                session.SessionId, session.SessionToken, request, timeout.Token).ConfigureAwait(false);
            // Re-enqueues the same raw message with its permit, so the next pass creates the
            // drawing.
            EnqueuePrepared(new QueuedHostRequest(raw, new PreparedDrawing(session, permit)));
        }
        catch (Exception error)
        {
            // The request ends here, so its slot in the outstanding count is released.
            Interlocked.Decrement(ref _drawingOutstanding);
            _log.Warning(error, "[drawings] native owner permit refused");
            PostDrawing(envelope, NativeDrawingResult.Refused(
                "Native drawing authorization failed: " + error.Message));
        }
    }

    private async Task CompleteDrawingAsync(BridgeEnvelope envelope, PreparedDrawing prepared,
        NativeDrawingResult result)
    {
        try
        {
            // Recording the outcome gets its own 30-second limit.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await prepared.Session.Client.CompleteNativeDrawingAsync(
                prepared.Session.SessionId, prepared.Session.SessionToken, prepared.Permit,
                result, timeout.Token).ConfigureAwait(false);
            // The widget only sees the result after the service has recorded it.
            PostDrawing(envelope, result);
        }
        catch (Exception error)
        {
            _log.Error(error, "[drawings] native result could not be recorded by its owner");
            // When recording fails, the result is rewritten as refused with a reason saying the
            // attempt stays reserved, keeping the rest of the result.
            PostDrawing(envelope, result with
            {
                Status = "refused",
                Reason = "The native outcome could not be recorded by the service; the drawing attempt remains reserved. " + error.Message,
            });
        }
        finally
        {
            // Releases the slot whether recording succeeded or failed.
            Interlocked.Decrement(ref _drawingOutstanding);
        }
    }

    private void PostDrawing(BridgeEnvelope envelope, NativeDrawingResult result)
    {
        // Every drawing answer passes through the handler's WithFallbackIdentity with its envelope
        // before being encoded.
        result = DrawingHandler.WithFallbackIdentity(envelope, result);
        // Runs on background threads as well as the Revit thread; a failed post is logged and not
        // retried.
        try { PostToWidget?.Invoke(HostBridge.Encode(HostBridge.Result(envelope.Id, result))); }
        catch (Exception error) { _log.Warning(error, "[drawings] native result could not reach the widget"); }
    }
    /// <summary>
    /// Drawing is null on a first pass and carries the session and permit on the second.
    /// </summary>
    private sealed record QueuedHostRequest(string Raw, PreparedDrawing? Drawing = null);
    /// <summary>Empty typed answer for host queries that have no Revit document in which to be
    /// meaningful.</summary>
    private sealed record EmptyHostResult;
}
