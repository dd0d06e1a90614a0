using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace RevitAddin.Core;

/// <summary>The upload session is no longer recognised (HTTP 404/410): open a new one and restart.</summary>
public sealed class UploadSessionExpiredException : Exception
{
    public UploadSessionExpiredException(string message) : base(message) { }
}

/// <summary>
/// A request to a cloud-storage endpoint failed because the endpoint could not be reached at all: the
/// host name did not resolve or the connection was refused/aborted. <see cref="Host" /> names the host
/// so a message can say which one is unreachable.
/// </summary>
/// <remarks>
/// It is an <see cref="HttpRequestException" />, not something unrelated, so every catch site that
/// already handled a request failure still does.
/// </remarks>
public sealed class CloudStorageUnreachableException(string message, Exception inner, string host = "")
    : HttpRequestException(message, inner)
{
    /// <summary>The endpoint's host, or "" when the failure could not be attributed to one.</summary>
    public string Host { get; } = host;
}

/// <summary>
/// Uploads a gzipped .ifc either as resumable session parts or, when upload headers are given, as a
/// single presigned PUT.
/// </summary>
/// <remarks>
/// Resumable parts are 8 MiB. A failed attempt is retried after a backoff; before the retry the session
/// is asked how many bytes it kept, and the upload continues from there. A part gives up once the
/// backoffs spent on it exceed <see cref="GiveUpAfterWaiting" />.
/// </remarks>
public sealed class GcsResumableUpload : IDisposable
{
    /// <summary>The part size: 8 MiB, a multiple of 256 KiB.</summary>
    public const int ChunkBytes = 8 * 1024 * 1024;

    /// <summary>The answer to a part that was kept but did not finish the upload.</summary>
    private const HttpStatusCode ResumeIncomplete = HttpStatusCode.PermanentRedirect;

    /// <summary>The gzip level used for the import body.</summary>
    internal const CompressionLevel ImportCompressionLevel = CompressionLevel.SmallestSize;

    /// <summary>The shortest attempt window for one PUT.</summary>
    private static readonly TimeSpan ChunkTimeout = TimeSpan.FromSeconds(120);
    /// <summary>The longest attempt window for one PUT, whatever its size.</summary>
    private static readonly TimeSpan MaxPutAttemptTimeout = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan FirstBackoff = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan LongestBackoff = TimeSpan.FromSeconds(30);
    /// <summary>The cap on wall time spent sleeping between retries of one part.</summary>
    private static readonly TimeSpan GiveUpAfterWaiting = TimeSpan.FromMinutes(10);

    private readonly HttpClient _client;
    private readonly Func<TimeSpan, CancellationToken, Task> _pause;

    /// <summary>The common case: redirects off and infinite client timeout.</summary>
    public GcsResumableUpload() : this(new SocketsHttpHandler { AllowAutoRedirect = false }) { }

    /// <param name="handler">Must be configured with <c>AllowAutoRedirect = false</c>.</param>
    /// <param name="pause">Test seam: the requested backoff in, the client's own scheduling out.</param>
    public GcsResumableUpload(HttpMessageHandler handler,
        Func<TimeSpan, CancellationToken, Task>? pause = null)
    {
        // The client timeout is infinite because each attempt sets its own cancellation window. A
        // fixed client timeout would also cut off a large single PUT.
        _client = new HttpClient(handler)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        // Without a test seam, backoffs are real Task.Delay sleeps that honour the caller's token.
        _pause = pause ?? Task.Delay;
    }

    public void Dispose() => _client.Dispose();

    /// <summary>Uploads the file to the resumable session.</summary>
    public Task UploadAsync(Uri sessionUri, string filePath,
        IProgress<long>? progress, CancellationToken ct) =>
        UploadAsync(sessionUri, filePath, progress, uploadHeaders: null, ct);

    /// <summary>
    /// Uploads the file to the resumable session or, when <paramref name="uploadHeaders" /> is given, to
    /// the presigned URL with those headers.
    /// </summary>
    public async Task UploadAsync(Uri sessionUri, string filePath,
        IProgress<long>? progress, IReadOnlyDictionary<string, string>? uploadHeaders,
        CancellationToken ct)
    {
        // This check runs before the branch, so a Content-Range key in any letter casing is
        // refused. The chunked path sets Content-Range itself.
        if (uploadHeaders?.Keys.Any(
            key => string.Equals(key, "Content-Range", StringComparison.OrdinalIgnoreCase)) == true)
        {
            throw new ArgumentException(
                "A presigned cloud-upload method must not define its own Content-Range.", nameof(uploadHeaders));
        }
        if (uploadHeaders is not null)
        {
            await UploadPresignedPutAsync(sessionUri, filePath, progress, uploadHeaders, ct).ConfigureAwait(false);
            return;
        }

        using SafeFileHandle handle = File.OpenHandle(filePath, FileMode.Open, FileAccess.Read, FileShare.Read,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        long total = RandomAccess.GetLength(handle);
        // One 8 MiB buffer is reused for every part. BuildRequest copies the bytes out, so reusing
        // it across attempts is allowed.
        byte[] buffer = new byte[ChunkBytes];
        long done = 0;
        int failures = 0;
        TimeSpan gaveUpBackingOff = TimeSpan.Zero;
        bool askForStatus = false;

        while (true)
        {
            // After a failed attempt an empty PUT asks the session how many bytes it kept.
            int length = askForStatus ? 0 : (int)Math.Min(ChunkBytes, total - done);
            ReadOnlyMemory<byte> body = await ReadChunkAsync(handle, buffer, done, length, ct);
            ContentRangeHeaderValue range = length == 0
                ? new ContentRangeHeaderValue(total)
                : new ContentRangeHeaderValue(done, done + length - 1, total);
            Exception failure;
            try
            {
                using HttpRequestMessage request = BuildRequest(sessionUri, body, range);
                using CancellationTokenSource window = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The window scales with the part size. A status query with length 0 gets the 120
                // s minimum.
                window.CancelAfter(PutAttemptTimeout(length));
                using HttpResponseMessage response = await _client.SendAsync(request, window.Token);
                // 404 and 410 are never retried, because the session cannot continue and the
                // caller must open a new one.
                if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
                {
                    throw new UploadSessionExpiredException(
                        $"The upload session is gone (HTTP {(int)response.StatusCode}).");
                }
                if (response.IsSuccessStatusCode)
                {
                    progress?.Report(total);
                    return;
                }
                if (response.StatusCode == ResumeIncomplete)
                {
                    long kept = KeptBytes(response);
                    // Failures and the backoff budget reset only when the session reports more
                    // bytes than before. The 10-minute cap therefore limits each stall, not the
                    // whole upload.
                    if (kept > done)
                    {
                        failures = 0;
                        gaveUpBackingOff = TimeSpan.Zero;
                    }
                    // This follows the server even if it kept fewer bytes than were sent, so the
                    // next part starts where the server says.
                    done = kept;
                    askForStatus = false;
                    progress?.Report(done);
                    continue;
                }
                failure = new HttpRequestException(
                    $"The storage service answered HTTP {(int)response.StatusCode}.", null, response.StatusCode);
            }
            catch (Exception e)
                when (e is HttpRequestException or IOException or OperationCanceledException
                    && !ct.IsCancellationRequested)
            {
                // Only the attempt window expiring may be retried, never the caller's stop.
                failure = e;
            }

            // A response that carries a non-retryable status ends the upload at once. Transport
            // errors and timeouts carry no status and are retried.
            if (failure is HttpRequestException { StatusCode: { } status } && !IsRetryable(status))
            {
                throw failure;
            }
            // Backoffs run 1, 2, 4, 8, 16, then 30 s each. The budget passes 600 s on the 24th
            // failure (31 + 19×30 = 601), which throws without sleeping.
            TimeSpan delay = Backoff(++failures);
            gaveUpBackingOff += delay;
            if (gaveUpBackingOff > GiveUpAfterWaiting)
            {
                if (IsUnreachable(failure))
                {
                    throw new CloudStorageUnreachableException(
                        $"The storage endpoint {sessionUri.Host} is unreachable.", failure, sessionUri.Host);
                }
                // This rethrows the failure and keeps the stack trace it had when caught.
                ExceptionDispatchInfo.Throw(failure);
            }
            // The failed PUT may still have been partly stored, so the next attempt asks the
            // session for its offset instead of resending blindly.
            askForStatus = true;
            await _pause(delay, ct);
        }
    }

    /// <summary>PUTs the whole file in one request to a presigned URL, with the given headers.</summary>
    private async Task UploadPresignedPutAsync(Uri uploadUri, string filePath,
        IProgress<long>? progress, IReadOnlyDictionary<string, string> uploadHeaders, CancellationToken ct)
    {
        // The presigned path has no session to query, so every retry resends the whole file. Its
        // window is sized by the whole file, e.g. 500 MiB gives 1000 s.
        long total = new FileInfo(filePath).Length;
        TimeSpan attemptWindow = PutAttemptTimeout(total);
        int failures = 0;
        TimeSpan gaveUpBackingOff = TimeSpan.Zero;

        while (true)
        {
            Exception failure;
            // Each attempt opens a fresh stream so the body starts from byte 0.
            try
            {
                using FileStream file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read,
                    bufferSize: 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
                using StreamContent content = new StreamContent(file);
                using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Put, uploadUri) { Content = content };
                foreach (KeyValuePair<string, string> header in uploadHeaders)
                {
                    // Content headers such as Content-Type are refused by the request header
                    // collection and are placed on the content instead.
                    if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    {
                        content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                using CancellationTokenSource window = CancellationTokenSource.CreateLinkedTokenSource(ct);
                window.CancelAfter(attemptWindow);
                using HttpResponseMessage response = await _client.SendAsync(request, window.Token)
                    .ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    progress?.Report(total);
                    return;
                }
                failure = new HttpRequestException(
                    $"The storage service answered HTTP {(int)response.StatusCode}.", null, response.StatusCode);
            }
            catch (Exception e)
                when (e is HttpRequestException or IOException or OperationCanceledException
                    && !ct.IsCancellationRequested)
            {
                // Only the attempt window expiring may be retried, never the caller's stop.
                failure = e;
            }

            if (failure is HttpRequestException { StatusCode: { } status } && !IsRetryable(status))
            {
                throw failure;
            }
            TimeSpan delay = Backoff(++failures);
            gaveUpBackingOff += delay;
            if (gaveUpBackingOff > GiveUpAfterWaiting)
            {
                if (IsUnreachable(failure))
                {
                    throw new CloudStorageUnreachableException(
                        $"The storage endpoint {uploadUri.Host} is unreachable.", failure, uploadUri.Host);
                }
                ExceptionDispatchInfo.Throw(failure);
            }
            await _pause(delay, ct).ConfigureAwait(false);
        }
    }

    /// <summary>The PUT of one gzip byte range to the session.</summary>
    private static HttpRequestMessage BuildRequest(Uri sessionUri, ReadOnlyMemory<byte> body,
        ContentRangeHeaderValue range)
    {
        // ToArray copies the bytes so the request does not depend on the shared chunk buffer.
        var content = new ByteArrayContent(body.ToArray());
        content.Headers.ContentType = new MediaTypeHeaderValue("application/gzip");
        content.Headers.ContentRange = range;
        return new HttpRequestMessage(HttpMethod.Put, sessionUri) { Content = content };
    }

    /// <summary>
    /// Reads exactly <paramref name="length" /> bytes at <paramref name="offset" /> with overlapped I/O.
    /// </summary>
    private static async Task<ReadOnlyMemory<byte>> ReadChunkAsync(SafeFileHandle file,
        byte[] buffer, long offset, int length, CancellationToken ct)
    {
        int filled = 0;
        // RandomAccess.ReadAsync may return fewer bytes than asked. A read of 0 before the length
        // is reached means the file is shorter than its measured size.
        while (filled < length)
        {
            int read = await RandomAccess.ReadAsync(file, buffer.AsMemory(filled, length - filled),
                offset + filled, ct);
            if (read == 0)
            {
                throw new IOException("The file shrank while it was being uploaded.");
            }
            filled += read;
        }
        return buffer.AsMemory(0, length);
    }

    /// <summary>
    /// The attempt window for a PUT of this size: two seconds per MiB, no less than
    /// <see cref="ChunkTimeout" /> and no more than <see cref="MaxPutAttemptTimeout" />.
    /// </summary>
    private static TimeSpan PutAttemptTimeout(long totalBytes)
    {
        const double BytesPerMebibyte = 1024 * 1024;
        // The window is two seconds per MiB, clamped to 120–1800 s. 8 MiB gives 16 s, raised to
        // 120. 1 GiB gives 2048 s, cut to 1800.
        return TimeSpan.FromSeconds(Math.Min(Math.Max(ChunkTimeout.TotalSeconds,
            totalBytes / BytesPerMebibyte * 2), MaxPutAttemptTimeout.TotalSeconds));
    }

    private static TimeSpan Backoff(int failures)
    {
        // Capping the exponent keeps the multiplication inside TimeSpan's range for any failure
        // count, before the 30 s clamp applies.
        TimeSpan delay = FirstBackoff * Math.Pow(2, Math.Min(failures - 1, 16));
        return delay < LongestBackoff ? delay : LongestBackoff;
    }

    /// <remarks>A response without a Range header means the session holds nothing yet.</remarks>
    private static long KeptBytes(HttpResponseMessage response)
    {
        if (!response.Headers.TryGetValues("Range", out IEnumerable<string>? ranges))
        {
            return 0;
        }
        // Only a single "bytes=0-N" value is accepted, and it yields N + 1, e.g. "bytes=0-8388607"
        // gives 8388608. An InvalidDataException is not caught by the retry filter, so it ends the
        // upload.
        return ranges.ToArray() is [{ } range]
                && range.StartsWith("bytes=0-", StringComparison.Ordinal)
                && long.TryParse(range.AsSpan("bytes=0-".Length), NumberStyles.None,
                    CultureInfo.InvariantCulture, out long last)
                ? last + 1
                : throw new InvalidDataException("The upload service answered with an unreadable Range header.");
    }

    /// <summary>True when the failure, or one it wraps, is a name-resolution or connection failure.</summary>
    private static bool IsUnreachable(Exception failure)
    {
        // The whole InnerException chain is walked because the socket error is usually nested
        // inside an HttpRequestException.
        for (Exception? e = failure; e is not null; e = e.InnerException)
        {
            if (e is SocketException
                || e is HttpRequestException
                {
                    HttpRequestError: HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError
                })
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 408, 429 and every 5xx are retried. Every other status is final.
    /// </summary>
    private static bool IsRetryable(HttpStatusCode status) =>
        status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests || (int)status >= 500;

    /// <summary>
    /// Gzips <paramref name="ifcPath" /> into <paramref name="gzPath" /> in one pass, hashing the raw bytes
    /// and the gzip bytes as they go by.
    /// </summary>
    /// <returns>The gzip file's SHA-256 (lowercase hex), its CRC32C and its size.</returns>
    public static (string Sha256, string Crc32c, long GzipSize) GzipToFile(string ifcPath, string gzPath,
        out string rawSha256, out long rawSize)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var gzipHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // This CRC32C is handed to DigestingWriteStream, so it covers the gzip bytes, not the
        // input file.
        var raw = new Crc32c();
        long gzSize;
        long size = 0;
        using (var input = new FileStream(ifcPath, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 1024 * 1024, FileOptions.SequentialScan))
        using (var output = new FileStream(gzPath, FileMode.Create, FileAccess.Write, FileShare.None,
            bufferSize: 1024 * 1024))
        using (var counted = new DigestingWriteStream(output, gzipHash, raw))
        using (var gz = new GZipStream(counted, ImportCompressionLevel, leaveOpen: true))
        {
            // One read buffer feeds the raw digest and the gzip writer both: the file is walked once.
            byte[] buffer = new byte[1024 * 1024];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                sha.AppendData(buffer, 0, read);
                size += read;
                gz.Write(buffer, 0, read);
            }
            // The gzip stream must be disposed here so its final block and trailer are written and
            // counted before BytesWritten is read. leaveOpen keeps the counting stream usable.
            gz.Dispose();
            gzSize = counted.BytesWritten;
        }
        // The hashes are read only after every stream is closed and all output has passed through
        // the digests.
        rawSha256 = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
        rawSize = size;
        return (Convert.ToHexString(gzipHash.GetHashAndReset()).ToLowerInvariant(),
            raw.Base64, gzSize);
    }

    /// <summary>
    /// A write-only stream that hashes and counts every byte the gzip writer emits before passing it on.
    /// </summary>
    private sealed class DigestingWriteStream(Stream inner, IncrementalHash sha256, Crc32c crc32c) : Stream
    {
        public long BytesWritten { get; private set; }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        /// <summary>
        /// The array overload goes through the span overload so each byte is hashed and counted
        /// once.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) =>
            Write(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            sha256.AppendData(buffer);
            crc32c.Append(buffer);
            BytesWritten += buffer.Length;
            inner.Write(buffer);
        }
    }

    /// <summary>
    /// This uses the same compression level as GzipToFile.
    /// </summary>
    internal static byte[] GzipImportBody(byte[] ifcBytes)
    {
        using var output = new MemoryStream();
        using (var gz = new GZipStream(output, ImportCompressionLevel, leaveOpen: true))
        {
            gz.Write(ifcBytes, 0, ifcBytes.Length);
        }
        // ToArray runs after the gzip stream is disposed, so the trailer is included.
        return output.ToArray();
    }
}
