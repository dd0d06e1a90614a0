/*
 * Checks how the accepted checkpoint JSON is stored. Large text is gzip-compressed under a
 * "gzip-v1:" prefix and cut into chunks of a set maximum, while small text stays raw. Decoding is
 * refused on reordered chunks, a wrong SHA-256 digest, a wrong declared length or an oversize
 * value. The last test covers a sliced read that stops at a deadline, resumes, and is invalidated
 * by a new native operation.
 */
using RevitAddin.Core;
using Xunit;

namespace RevitAddin.Tests.Core;

/// <summary>The accepted checkpoint as stored in the document, and the sliced read that recovers it.</summary>
public class CheckpointCodecTests
{
    /// <summary>
    /// Builds 4000 wall entries, enough for the encoded form to need several 1000-character chunks.
    /// </summary>
    private static string LargeJson() =>
        "{\"entities\":[" + string.Join(",", Enumerable.Range(0, 4000).Select(i => $"{{\"name\":\"Wall {i}\",\"type\":\"WallInstance\"}}")) + "]}";

    [Fact]
    public void A_large_checkpoint_is_compressed_chunked_and_decoded_back_exactly()
    {
        var json = LargeJson();

        var stored = CheckpointStorageCodec.EncodeChunks(json, maximumChunkCharacters: 1000);

        Assert.StartsWith("gzip-v1:", stored.Chunks[0]);
        Assert.True(stored.Chunks.Count > 1);
        // Every chunk but the last is filled to exactly the maximum, and DecodeChunks checks the
        // chunks against the digest returned with them.
        Assert.All(stored.Chunks.SkipLast(1), chunk => Assert.Equal(1000, chunk.Length));
        Assert.Equal(json, CheckpointStorageCodec.DecodeChunks(stored.Chunks, stored.Sha256));
    }

    [Fact]
    public void A_small_checkpoint_stays_raw_text()
    {
        const string json = "{\"base_hash\":\"abc\"}";

        // The 19-character text is longer than 8, yet the concatenated chunks give it back with no
        // gzip prefix, and Decode returns raw text unchanged.
        var stored = CheckpointStorageCodec.EncodeChunks(json, maximumChunkCharacters: 8);

        Assert.Equal(json, string.Concat(stored.Chunks));
        Assert.Equal(json, CheckpointStorageCodec.Decode(json));
    }

    [Fact]
    public void Chunks_out_of_order_or_under_another_digest_are_refused()
    {
        var stored = CheckpointStorageCodec.EncodeChunks(LargeJson(), maximumChunkCharacters: 1000);
        var swapped = stored.Chunks.Reverse().ToList();

        // Reversed chunks, the digest in lower case and an empty chunk list each throw
        // FormatException.
        Assert.Throws<FormatException>(() => CheckpointStorageCodec.DecodeChunks(swapped, stored.Sha256));
        Assert.Throws<FormatException>(() => CheckpointStorageCodec.DecodeChunks(stored.Chunks, stored.Sha256.ToLowerInvariant()));
        Assert.Throws<FormatException>(() => CheckpointStorageCodec.DecodeChunks([], stored.Sha256));
    }

    [Fact]
    public void A_compressed_value_whose_declared_length_does_not_match_is_refused()
    {
        var encoded = CheckpointStorageCodec.Encode(LargeJson(), maximumStoredCharacters: 60000);
        // The compressed form reads "gzip-v1:<decoded length>:<payload>". This rewrites the length
        // one lower, which must fail, as must a negative length.
        var colon = encoded.IndexOf(':', "gzip-v1:".Length);
        var declared = int.Parse(encoded["gzip-v1:".Length..colon]);
        var understated = "gzip-v1:" + (declared - 1) + encoded[colon..];

        Assert.Equal(LargeJson(), CheckpointStorageCodec.Decode(encoded));
        Assert.Throws<FormatException>(() => CheckpointStorageCodec.Decode(understated));
        Assert.Throws<FormatException>(() => CheckpointStorageCodec.Decode("gzip-v1:-5:AAAA"));
    }

    [Fact]
    public void A_checkpoint_over_the_decoded_limit_is_refused_with_its_size()
    {
        // 2048 bytes of text against a 1024-byte decoded limit; the exception reports both
        // numbers. A stored limit of 100 characters that the compressed text cannot fit throws
        // InvalidOperationException instead.
        var error = Assert.Throws<CheckpointTooLargeException>(
            () => CheckpointStorageCodec.EncodeChunks(new string('x', 2048), 100, maximumDecodedBytes: 1024));

        Assert.Equal(2048, error.Bytes);
        Assert.Equal(1024, error.LimitBytes);
        Assert.Throws<InvalidOperationException>(() => CheckpointStorageCodec.Encode(LargeJson(), maximumStoredCharacters: 100));
    }

    [Fact]
    public void A_sliced_recovery_read_resumes_after_its_deadline_and_is_invalidated_by_a_new_operation()
    {
        var scope = new CheckpointReadScope("doc", "op-1", 4);
        var slices = new CheckpointReadSlices<int, string>(scope, [1, 2, 3]);
        var reads = 0;

        // The deadline callback is true on its first call, so the slice stops Pending after one
        // element and its results are not yet available. A second call with no deadline completes
        // and returns all three elements in order. A scope that differs only in its native
        // operation id gets Invalidated.
        Assert.Equal(CheckpointReadSliceStatus.Pending, slices.ReadSlice(scope, i => $"e{i}", () => ++reads >= 1));
        Assert.Equal(1, slices.ReadCount);
        Assert.Throws<InvalidOperationException>(() => slices.GetResults(scope));
        Assert.Equal(CheckpointReadSliceStatus.Complete, slices.ReadSlice(scope, i => $"e{i}", () => false));
        Assert.Equal(["e1", "e2", "e3"], slices.GetResults(scope));

        var next = scope with { NativeOperationId = "op-2" };
        Assert.Equal(CheckpointReadSliceStatus.Invalidated, slices.ReadSlice(next, i => $"e{i}", () => false));
    }
}
