using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// How an import's file is uploaded: the transport, the upload URL and headers
/// where there are any, and whether the upload has been done.
/// </summary>
public sealed record ImportUploadPlan(UploadOutTransport Transport, Uri? UploadUrl, bool Uploaded,
    IReadOnlyDictionary<string, string>? UploadHeaders = null)
{
    /// <summary>Base64 inside the request object; no upload URL.</summary>
    public static ImportUploadPlan Inline { get; } = new(UploadOutTransport.Inline, null, Uploaded: false);

    /// <summary>Names only whether there is an upload URL, never the URL or its headers.</summary>
    public override string ToString() =>
        $"ImportUploadPlan {{ Transport = {Transport}, Uploaded = {Uploaded}, HasUploadUrl = {UploadUrl is not null} }}";
}
