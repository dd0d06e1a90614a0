/*
 * Turns bridge envelopes into native drawing requests and passes authorised ones to a drawing
 * provisioner cached per document. Resolve refuses unless a prepared permit and activity factory
 * exist and the session resolves to the given document. Otherwise it provisions with the permit
 * and a fresh activity. Failed results can borrow their drawing identity from the envelope itself.
 * Dispose releases the cached provisioner.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

internal sealed record PreparedDrawing(ReverseSession Session, NativeDrawingPermit Permit);

internal sealed class RevitDrawingRequestHandler(ILogger log) : IDisposable
{
    private readonly ILogger _log = log;
    private RevitDrawingProvisioner? _drawings;

    public void Dispose() => _drawings?.Dispose();

    internal NativeDrawingResult Resolve(
        Document document,
        JsonElement payload,
        PreparedDrawing? prepared,
        Func<NativeDrawingActivity> activity)
    {
        // The refusal is marked as having no effect. The activity factory is called only after
        // every check passes.
        if (activity == null || prepared == null
            || RevitSessionDocument.Resolve(document, prepared.Session, payload) == null)
            return NativeDrawingResult.Refused(
                "Native drawing authoring requires the current document and its authenticated owner permit.",
                prepared?.Permit.Drawing)
                with { DefinitiveNoEffect = true };
        return EnsureProvisioner(document).Provision(prepared.Permit, activity());
    }

    internal static NativeDrawingRequest ParseRequest(BridgeEnvelope envelope)
    {
        // GetProperty throws KeyNotFoundException when "params" is absent. WithFallbackIdentity
        // catches that exception.
        var parameters = envelope.Payload.GetProperty("params");
        // The cap counts the raw JSON characters (16384) and is checked before deserialising.
        if (parameters.GetRawText().Length > 16 * 1024)
            throw new InvalidOperationException("The drawing request exceeds its size limit.");
        var request = JsonSerializer.Deserialize<NativeDrawingRequest>(
            parameters, NativeDrawingRequest.JsonOptions)
            ?? throw new InvalidOperationException("The drawing request is empty.");
        if (request.Drawing == null || request.Publication == null)
            throw new InvalidOperationException("The drawing request is incomplete.");
        return request;
    }

    internal NativeDrawingResult WithFallbackIdentity(
        BridgeEnvelope envelope,
        NativeDrawingResult result)
    {
        // Results that already carry a SourceId are returned unchanged. Otherwise SourceId,
        // Purpose and Kind are copied from the request.
        if (result.SourceId != null) return result;
        try
        {
            var drawing = ParseRequest(envelope).Drawing;
            return result with
            {
                SourceId = drawing.SourceId,
                Purpose = drawing.Purpose,
                Kind = drawing.Kind,
            };
        }
        catch (Exception e) when (e is JsonException
            or InvalidOperationException or KeyNotFoundException)
        {
            _log.Debug("[drawings] rejected request has no readable drawing identity");
            return result;
        }
    }

    private RevitDrawingProvisioner EnsureProvisioner(Document document)
    {
        // A different document gets a new provisioner, and the previous one is disposed first.
        if (_drawings == null
            || !RevitDocumentKeys.IsSameDocument(_drawings.Document, document, _log))
        {
            _drawings?.Dispose();
            _drawings = new RevitDrawingProvisioner(document);
        }
        return _drawings;
    }
 }
