using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace RevitAddin.Core;

/// <summary>
/// The design version a living record is bound to: a hash of the
/// command's serialized form plus its level references, with the
/// running command type and contract version. A changed design reads
/// as a new design, wherever the change was made.
/// </summary>
/// <remarks>
/// The serialized form is the fingerprint contract. A change to a
/// contract model's shape is a contract change and needs a new
/// version prefix. A <see cref="LevelRef"/> serializes as a fixed
/// token: levels are compared apart, through the references.
/// </remarks>
public static class CommandFingerprint
{
    /// <summary>
    /// Matches accepts only this prefix, so changing it turns every stored fingerprint into a
    /// non-match; the replaced prefix then belongs among the checkpoints below.
    /// </summary>
    public const string VersionPrefix = "fp54:";

    internal const string PreviousCheckpointVersionPrefix = "fp53:";

    internal const string CheckpointFp52 = "fp52:";

    internal const string CheckpointFp51 = "fp51:";

    internal const string CheckpointFp50 = "fp50:";

    internal const string CheckpointFp49 = "fp49:";

    internal const string CheckpointFp48 = "fp48:";

    internal const string CheckpointFp47 = "fp47:";

    internal const string CheckpointFp46 = "fp46:";

    internal const string CheckpointFp45 = "fp45:";

    internal const string CheckpointFp44 = "fp44:";

    internal const string CheckpointFp43 = "fp43:";

    internal const string CheckpointFp42 = "fp42:";

    internal const string CheckpointFp41 = "fp41:";

    internal const string CheckpointFp40 = "fp40:";

    internal const string CheckpointFp39 = "fp39:";

    internal const string CheckpointFp38 = "fp38:";

    internal const string CheckpointFp37 = "fp37:";

    internal const string CheckpointFp36 = "fp36:";

    internal const string CheckpointFp35 = "fp35:";

    /// <summary>
    /// These options are part of the hash. NaN and Infinity serialize instead of throwing, and any
    /// change here changes every body.
    /// </summary>
    private static readonly JsonSerializerOptions _bodyOptions = new()
    {
        NumberHandling =
            JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new LevelRefOmitted() },
    };

    /// <summary>
    /// Only what is hashed is kept, as text: holding the command itself
    /// would keep its whole element graph alive for as long as the
    /// command is, to answer a question the hash answers.
    /// </summary>
    private static readonly ConditionalWeakTable<IElementCommand, string> _computed = new();

    // The meter counts SERIALIZATIONS of a command body. Thread-local
    // so the meter cannot count another thread's work.
    [ThreadStatic] private static long t_serializations;

    internal static long SerializationsOnThisThread => t_serializations;

    /// <summary>
    /// The fingerprint a living record is written in: the version
    /// prefix, the hashed body, and the hashed level references,
    /// cached per command. An accepted pending deletion carries its own.
    /// </summary>
    public static string Compute(IElementCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // An accepted pending deletion bypasses the cache and returns its stored fingerprint as it
        // is.
        if (command is AcceptedPendingDeletionCommand accepted)
        {
            return accepted.Fingerprint;
        }

        // Cached for the lifetime of the command instance, so a command must not change after its
        // first fingerprint. Shape: "fp54:" + 32 hex + "." + one "uidHash:nameHash" per level,
        // comma-separated.
        return _computed.GetValue(
            command,
            computed => VersionPrefix + Body(computed) + "." + References(computed));
    }

    /// <summary>
    /// Whether the fingerprint carries this build's version prefix;
    /// `null` is not a known version.
    /// </summary>
    public static bool IsKnownVersion(string? fingerprint)
    {
        return fingerprint is not null
            && fingerprint.StartsWith(VersionPrefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// Whether the fingerprint carries one of the version prefixes this
    /// add-in has already shipped past.
    /// </summary>
    internal static bool IsPreviousCheckpointFingerprint(string fingerprint)
    {
        return fingerprint.StartsWith(
                   PreviousCheckpointVersionPrefix,
                   StringComparison.Ordinal)
            || fingerprint.StartsWith(
                CheckpointFp52,
                StringComparison.Ordinal)
            || fingerprint.StartsWith(
                CheckpointFp51,
                StringComparison.Ordinal)
            || fingerprint.StartsWith(
                CheckpointFp50,
                StringComparison.Ordinal)
            || fingerprint.StartsWith(
                CheckpointFp49,
                StringComparison.Ordinal)
            || fingerprint.StartsWith(
                CheckpointFp48,
                StringComparison.Ordinal)
            || fingerprint.StartsWith(
                CheckpointFp47,
                StringComparison.Ordinal)
            || fingerprint.StartsWith(
                CheckpointFp46,
                StringComparison.Ordinal)
            || fingerprint.StartsWith(
                CheckpointFp45,
                StringComparison.Ordinal)
            || fingerprint.StartsWith(
                CheckpointFp44,
                StringComparison.Ordinal)
            || fingerprint.StartsWith(
                CheckpointFp43,
                StringComparison.Ordinal)
            || fingerprint.StartsWith(
                CheckpointFp42,
                StringComparison.Ordinal)
            || fingerprint.StartsWith(
                CheckpointFp41,
                StringComparison.Ordinal)
            || fingerprint.StartsWith(
                CheckpointFp40,
                StringComparison.Ordinal)
            || fingerprint.StartsWith(
                CheckpointFp39,
                StringComparison.Ordinal)
            || fingerprint.StartsWith(
                CheckpointFp38,
                StringComparison.Ordinal)
            || fingerprint.StartsWith(
                CheckpointFp37,
                StringComparison.Ordinal)
            || fingerprint.StartsWith(
                CheckpointFp36,
                StringComparison.Ordinal)
            || fingerprint.StartsWith(
                CheckpointFp35,
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Whether the persisted fingerprint is the same design as the
    /// command: it must carry the current version, its body must be
    /// the command's, and its level references must pair up one by
    /// one with the command's as the same story. Anything that does
    /// not split into a body and references is no match.
    /// </summary>
    public static bool Matches(string fingerprint, IElementCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);

        // The body half keeps its "fp54:" prefix on both sides, so the version takes part in the
        // comparison.
        return IsKnownVersion(fingerprint)
            && Compute(command).Split('.') is [var body, var references]
            && Matches(fingerprint, body, references);
    }

    /// <summary>
    /// Whether the persisted form is the SAME design as `command` as
    /// it was before a rename (docs/LevelRenames.md): the body is
    /// computed with the previous source name, and the references are
    /// the command's current ones.
    /// </summary>
    internal static bool MatchesBeforeRename(
        string fingerprint,
        IElementCommand command,
        string previousName)
    {
        // The previous-name body is serialized anew on every call rather than cached. It takes the
        // prefix so it compares like the body half of Compute.
        return IsKnownVersion(fingerprint)
            && Compute(command).Split('.') is [_, var references]
            && Matches(
                fingerprint,
                VersionPrefix + Body(command, previousName),
                references);
    }

    private static bool Matches(string fingerprint, string body, string references)
    {
        // A fingerprint with no '.', or with more than one, is no match.
        if (fingerprint.Split('.') is not [var persistedBody, var persistedReferences]
            || !string.Equals(persistedBody, body, StringComparison.Ordinal))
        {
            return false;
        }

        // Empty entries are dropped, so a command with no levels yields zero references on both
        // sides rather than one empty one. Pairing is by position, so the same levels in another
        // order do not match.
        var persisted = persistedReferences.Split(
            ',',
            StringSplitOptions.RemoveEmptyEntries);
        var current = references.Split(
            ',',
            StringSplitOptions.RemoveEmptyEntries);
        return persisted.Length == current.Length
            && persisted.Zip(current).All(pair => SameStory(pair.First, pair.Second));
    }

    /// <summary>
    /// Each reference is "uidHash:nameHash", and the uid half is empty when the level has no uid.
    /// SameStory receives hashes, never raw uids or names.
    /// </summary>
    private static bool SameStory(string persisted, string current)
    {
        return persisted.Split(':') is [var persistedUid, var persistedName]
            && current.Split(':') is [var currentUid, var currentName]
            && LevelIdentity.SameStory(
                persistedUid,
                persistedName,
                currentUid,
                currentName);
    }

    private static string Body(
        IElementCommand command,
        string? previousName = null)
    {
        t_serializations++;
        // The name is patched as a node, not written as a field on a
        // record: this body is the element's whole design, and a copy of
        // it truncated to some of its fields would hash as another design.
        string serialized;
        if (previousName is null)
        {
            // Serialized as its runtime type, so every property of the concrete command is hashed,
            // not only those of the interface.
            serialized = JsonSerializer.Serialize(command, command.GetType(), _bodyOptions);
        }
        else
        {
            var node = JsonSerializer.SerializeToNode(command, command.GetType(), _bodyOptions)!
                .AsObject();
            // This replaces the property if it is present. On a type without SourceName it adds
            // one, and the body then differs from any unpatched body.
            node["SourceName"] = previousName;
            serialized = node.ToJsonString(_bodyOptions);
        }
        // The type name keeps two command types with the same JSON apart. Renaming a command class
        // changes all of its fingerprints.
        return Hash(command.GetType().Name + "|" + serialized);
    }

    /// <summary>
    /// The order follows LevelRefs.All and must be stable, since matching pairs references by
    /// position. The "uid|" and "name|" tags keep a uid and a name of equal text from hashing
    /// alike.
    /// </summary>
    private static string References(IElementCommand command) =>
        string.Join(
            ',',
            LevelRefs.All(command).Select(reference =>
                (string.IsNullOrEmpty(reference.Uid)
                    ? string.Empty
                    : Hash("uid|" + reference.Uid))
                + ":"
                + Hash("name|" + reference.Name.Value)));

    /// <summary>
    /// This takes the first 16 of SHA-256's 32 bytes, giving 32 uppercase hex characters. Hex holds
    /// no '.', ',' or ':', so the separators always split cleanly.
    /// </summary>
    private static string Hash(string payload) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)), 0, 16);

    /// <summary>
    /// Writes every level reference inside a body as one fixed token,
    /// so levels are compared only through the references.
    /// </summary>
    private sealed class LevelRefOmitted : JsonConverter<LevelRef>
    {
        public override LevelRef Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options) =>
            throw new NotSupportedException("a fingerprint is only ever written");

        /// <summary>
        /// Every level writes the same token, so a level change leaves the body hash as it was and
        /// shows only in the references.
        /// </summary>
        public override void Write(
            Utf8JsonWriter writer,
            LevelRef value,
            JsonSerializerOptions options) =>
            writer.WriteStringValue("level");
    }
}
