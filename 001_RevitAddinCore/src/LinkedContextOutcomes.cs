using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// The "not exported" acknowledgements, with their reasons, written for the links of a plan
/// that could not be sent or exported.
/// </summary>
public static class LinkedContextOutcomes
{
    private const string BusyReason = "The service was busy; this link is sent again at a later model update (up to three tries) or when the link changes.";
    private const string UnreachableReason = "The service could not be reached; this link is sent again at a later model update (up to three tries) or when the link changes.";
    private const string NotUploadedReason = "The link could not be uploaded; it is sent again when the link changes or linked models are refreshed.";
    private const string ExportFailedReason = "Revit could not export this link; it is tried again when the link changes or linked models are refreshed.";

    /// <summary>
    /// A plan whose upload failed: a busy service, a transient failure, a refusal with the
    /// service's own message, or any other failure each get their own reason.
    /// </summary>
    public static LinkedContextAck OfUploadFailure(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        // Arms are tried in order. A 429 refusal gets the busy reason first, and a transient
        // failure is named before any refusal's own message is used.
        return failure switch
        {
            ServiceRefusalException { StatusCode: HttpStatusCode.TooManyRequests } => LinkedContextPlan.NotExported(BusyReason),
            _ when IsTransient(failure) => LinkedContextPlan.NotExported(UnreachableReason),
            ServiceRefusalException refusal => LinkedContextPlan.NotExported(refusal.Message),
            _ => LinkedContextPlan.NotExported(NotUploadedReason),
        };
    }

    /// <summary>
    /// Whether a failed upload may pass on a repeat: an HTTP failure without a status, a request
    /// timeout, a busy service or a server error, and a timeout.
    /// </summary>
    public static bool IsTransient(Exception failure) => failure switch
    {
        HttpRequestException { StatusCode: var status } => status switch
        {
            null => true,
            HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests => true,
            >= HttpStatusCode.InternalServerError => true,
            _ => false,
        },
        TimeoutException => true,
        TaskCanceledException { InnerException: TimeoutException } => true,
        _ => false,
    };

    /// <summary>
    /// One shared acknowledgement serves every link Revit wrote no file for.
    /// </summary>
    public static LinkedContextAck NoExportFile { get; } = LinkedContextPlan.NotExported("Revit wrote no IFC for this link.");

    public static LinkedContextAck ExportFailed { get; } = LinkedContextPlan.NotExported(ExportFailedReason);
}
