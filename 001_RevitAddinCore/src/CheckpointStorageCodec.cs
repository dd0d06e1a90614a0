/*
 * Turns checkpoint JSON into stored text and back, keeping the size of the decoded text bounded in
 * both directions. Stored text is either the JSON itself or a gzip payload written as the prefix,
 * the decoded UTF-8 byte count, a colon and Base64. Encode produces one value that has to fit a
 * character limit. EncodeChunks splits the stored text into chunks and records a SHA-256 hex
 * digest of the whole text. DecodeChunks checks that digest before it joins the chunks and decodes
 * them.
 */
using System.IO.Compression;
using System.Text;

namespace RevitAddin.Core;

public static class CheckpointStorageCodec
{
    private const string Prefix = "gzip-v1:";

    /// <summary>
    /// Small text stays raw; when chunking for native storage, only an
    /// uncompressed payload at or above this size is compressed.
    /// </summary>
    private const int NativeCompressionThresholdBytes = 64 * 1024;

    /// <summary>
    /// 256 MiB, a limit on the UTF-8 byte count of the JSON.
    /// </summary>
    public const int MaximumDecodedBytes = 256 * 1024 * 1024;

    public static CheckpointStorageChunks EncodeChunks(
        string json,
        int maximumChunkCharacters) =>
        EncodeChunks(json, maximumChunkCharacters, MaximumDecodedBytes);

    internal static CheckpointStorageChunks EncodeChunks(
        string json,
        int maximumChunkCharacters,
        long maximumDecodedBytes)
    {
        ArgumentNullException.ThrowIfNull(json);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumChunkCharacters);
        // The chunk size doubles as the compression threshold. Text longer than one chunk, or 64
        // KiB or more in UTF-8, is compressed quickly. Compression is dropped again if it does not
        // shorten the text.
        var stored = EncodeValue(
            json,
            maximumChunkCharacters,
            maximumDecodedBytes,
            reduceNativeText: true);
        var chunks = new List<string>();
        // Stored text of 2500 characters with a limit of 1000 gives chunks of 1000, 1000 and 500.
        // No chunk is ever empty.
        for (var offset = 0; offset < stored.Length; offset += maximumChunkCharacters)
        {
            chunks.Add(stored.Substring(
                offset,
                Math.Min(maximumChunkCharacters, stored.Length - offset)));
        }
        // The digest covers the joined text rather than each chunk, so a missing or reordered
        // chunk fails on decode.
        return new CheckpointStorageChunks(chunks, Digest(stored));
    }

    public static string DecodeChunks(IReadOnlyList<string> chunks, string sha256)
    {
        ArgumentNullException.ThrowIfNull(chunks);
        // The total is summed as a long and capped at twice the byte limit in characters, before
        // anything is concatenated.
        if (chunks.Count == 0
            || chunks.Any(string.IsNullOrEmpty)
            || chunks.Sum(static chunk => (long)chunk.Length) >
                MaximumDecodedBytes * 2L)
        {
            throw new FormatException(
                "The checkpoint chunks are missing or excessive.");
        }
        var stored = string.Concat(chunks);
        // Convert.ToHexString yields uppercase hex and the comparison is ordinal, so a digest
        // written in lowercase does not match.
        if (!string.Equals(Digest(stored), sha256, StringComparison.Ordinal))
        {
            throw new FormatException(
                "The checkpoint chunks do not match their saved digest.");
        }
        return Decode(stored);
    }

    private static string Digest(string stored) =>
        Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(Utf8.GetBytes(stored)));

    public static string Encode(string json, int maximumStoredCharacters)
    {
        // Text that fits the field stays raw; longer text is compressed at the smallest size. With
        // a 1000-character field, 5000 characters of JSON that encode to 800 are accepted, and
        // encoding to 1200 throws.
        var encoded = EncodeValue(json, maximumStoredCharacters, MaximumDecodedBytes);
        if (encoded.Length > maximumStoredCharacters)
        {
            throw new InvalidOperationException(
                $"The complete accepted checkpoint ({json.Length} characters; {encoded.Length} encoded) cannot fit in Revit's {maximumStoredCharacters}-character string field.");
        }
        return encoded;
    }

    private static string EncodeValue(
        string json,
        int compressionThreshold,
        long maximumDecodedBytes,
        bool reduceNativeText = false)
    {
        ArgumentNullException.ThrowIfNull(json);
        // The byte count is checked before the byte array is allocated. Oversized input throws
        // CheckpointTooLargeException, not FormatException.
        var decodedBytes = Utf8.GetByteCount(json);
        if (decodedBytes > maximumDecodedBytes)
        {
            throw new CheckpointTooLargeException(decodedBytes, maximumDecodedBytes);
        }
        // For native storage, 30,000 characters of three-byte text fit a 30,000-character chunk
        // but come to 90,000 bytes, so they are compressed anyway.
        if (json.Length <= compressionThreshold
            && (!reduceNativeText || decodedBytes < NativeCompressionThresholdBytes))
        {
            return json;
        }
        var bytes = Utf8.GetBytes(json);
        using var compressed = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the gzip stream is disposed. Disposing
        // the gzip stream writes its final block, so ToArray has to come after this block.
        using (var gzip = new GZipStream(
            compressed,
            reduceNativeText ? CompressionLevel.Fastest : CompressionLevel.SmallestSize,
            leaveOpen: true))
        {
            gzip.Write(bytes);
        }
        // The number written is the UTF-8 byte count, which decoding treats as the exact expected
        // size.
        var encoded = Prefix
            + bytes.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + ":" + Convert.ToBase64String(compressed.ToArray());
        // Only the native path falls back to raw text; Encode keeps a compressed value even when
        // it is longer.
        return reduceNativeText && encoded.Length >= json.Length ? json : encoded;
    }

    public static string Decode(string stored) =>
        DecodeBounded(stored, MaximumDecodedBytes);

    internal static string DecodeBounded(string stored, int maximumDecodedBytes)
    {
        ArgumentNullException.ThrowIfNull(stored);
        if (!stored.StartsWith(Prefix, StringComparison.Ordinal))
        {
            if (Utf8.GetByteCount(stored) > maximumDecodedBytes)
            {
                throw new FormatException(
                    "The checkpoint exceeds the decoded storage limit.");
            }
            return stored;
        }
        // Base64 contains no colon, so the first colon after the prefix ends the length field.
        var lengthEnd = stored.IndexOf(':', Prefix.Length);
        // NumberStyles.None rejects signs, spaces and separators, and a value too large for int
        // fails to parse.
        if (lengthEnd < 0
            || !int.TryParse(
                stored.AsSpan(Prefix.Length, lengthEnd - Prefix.Length),
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var expectedBytes)
            || expectedBytes <= 0
            || expectedBytes > maximumDecodedBytes)
        {
            throw new FormatException(
                "The compressed checkpoint has an invalid or excessive decoded length.");
        }
        try
        {
            using var input = new MemoryStream(
                Convert.FromBase64String(stored[(lengthEnd + 1)..]));
            using var gzip = new GZipStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            var buffer = new byte[64 * 1024];
            int count;
            while ((count = gzip.Read(buffer)) > 0)
            {
                // The check comes before each write, so a payload that expands past its declared
                // length stops within one buffer.
                if (output.Length + count > expectedBytes)
                {
                    throw new FormatException(
                        "The compressed checkpoint exceeds its declared decoded length.");
                }
                output.Write(buffer, 0, count);
            }
            if (output.Length != expectedBytes)
            {
                throw new FormatException(
                    "The compressed checkpoint is incomplete.");
            }
            // GetBuffer avoids a copy, but its array can be longer than the data, so only
            // expectedBytes are decoded.
            return Utf8.GetString(
                output.GetBuffer(),
                0,
                expectedBytes);
        }
        catch (Exception exception) when (
            exception is InvalidDataException
                or IOException
                or DecoderFallbackException)
        {
            // FormatExceptions thrown inside the try block do not match the filter and pass
            // through unchanged.
            throw new FormatException(
                "The compressed checkpoint is malformed.",
                exception);
        }
    }

    /// <summary>
    /// With throwOnInvalidBytes, invalid UTF-8 raises DecoderFallbackException, which decoding
    /// reports as malformed.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);
}

public sealed record CheckpointStorageChunks(
    IReadOnlyList<string> Chunks,
    string Sha256);

public sealed class CheckpointTooLargeException : InvalidOperationException
{
    public long Bytes { get; }
    public long LimitBytes { get; }

    public CheckpointTooLargeException(long bytes, long limitBytes)
        : base($"The checkpoint is {Megabytes(bytes)} MB, over the {Megabytes(limitBytes)} MB limit.")
    {
        Bytes = bytes;
        LimitBytes = limitBytes;
    }

    private static string Megabytes(long bytes) =>
        (bytes / 1048576.0).ToString("0.#",
            System.Globalization.CultureInfo.InvariantCulture);
}
