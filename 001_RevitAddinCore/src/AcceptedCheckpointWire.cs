using System.Buffers;
using System.Text;
using System.Text.Json;
namespace RevitAddin.Core;

/// The durable checkpoint envelope: versioned, digest-protected, and strict.
internal static class AcceptedCheckpointWire {
  // v2: a checkpoint whose recovery evidences carry shared subtrees is
  // written decomposed (the evidences' shared-state table stores each
  // repeated subtree once, `{"shared_recovery_state":…,"recovery_context":…,
  // "inventory":[…]}`); the digest hashes the decomposed payload. v1 wrote
  // each entry's recovery evidence in full.
  internal const int Version = 2;
  /// The recovery evidences parsed on this thread.
  [ThreadStatic] private static long t_recoveryParses;
  /// The characters of the distinct strings the last shared recovery table
  /// built on this thread interned.
  [ThreadStatic] private static long t_recoveryPoolCharacters;
  /// The distinct strings the last shared recovery table built on this
  /// thread interned.
  [ThreadStatic] private static long t_recoveryPoolStrings;

  private const string PendingDeletionsField = "pending_deletions";
  private const string FullReadOwedField = "full_read_owed";
  private const string MaskedDestructiveEvidenceField = "masked_destructive_evidence";

  internal static long RecoveryParsesOnThisThread => t_recoveryParses;
  internal static long RecoveryPoolCharactersOnThisThread => t_recoveryPoolCharacters;
  internal static long RecoveryPoolStringsOnThisThread => t_recoveryPoolStrings;

  /// JsonDocument.Parse, counted: the only parse of a recovery evidence.
  private static JsonDocument ParseRecovery(string evidence) {
    // Every recovery-evidence parse passes through this per-thread counter.
    t_recoveryParses++;
    return JsonDocument.Parse(evidence);
  }

  internal static string Encode(AcceptedCheckpointContent content) {
    // The payload goes into its own buffer first, so its digest is known before the envelope is
    // written; the envelope lists the digest ahead of the payload.
    var body = WriteBuffer(writer => WritePayload(writer, content));
    return Write(writer => {
      writer.WriteStartObject();
      writer.WriteNumber("version", Version);
      writer.WriteString("digest", AcceptedCheckpoint.SourceHash(body.WrittenSpan));
      writer.WritePropertyName("payload");
      writer.WriteRawValue(body.WrittenSpan, true);
      writer.WriteEndObject();
    });
  }
  internal static JsonElement? CurrentPayload(JsonElement envelope) {
    if (envelope.ValueKind != JsonValueKind.Object
        || !envelope.TryGetProperty("version", out var declared)
        || declared.ValueKind != JsonValueKind.Number
        || !declared.TryGetInt32(out var observed) || observed != Version) return null;
    if (!envelope.TryGetProperty("payload", out var payload)
        || payload.ValueKind != JsonValueKind.Object) return null;
    return payload;
  }

  /// <summary>
  /// Decoding refuses any field not listed here or passed as optional, so a new field must be added
  /// on both sides.
  /// </summary>
  private static readonly string[] EnvelopeFields = ["version", "digest", "payload"];
  private static readonly string[] PayloadFields = [
    "document_key", "wire_schema_hash", "native_read_version", "command_fingerprint_version", "outcome",
    "snapshot", "native_versions", "shared_recovery_state", "recovery_context", "inventory"
  ];
  private static readonly string[] OutcomeFields = [
    "native_operation_id", "operation_id", "intent_digest", "accepted_base_hash"
  ];
  private static readonly string[] EntryFields = [
    "native_unique_id", "source_name", "design_uid", "server_key", "owned", "supported",
    "applied_fingerprint", "read_evidence", "recovery_evidence", "destructive_evidence"
  ];

  internal static AcceptedCheckpointContent Decode(JsonElement envelope) {
    var top = new Fields(envelope, EnvelopeFields);
    // CurrentPayload returns null for any version but Version, earlier ones included, so they are
    // refused here. The envelope's field check above runs first.
    if (CurrentPayload(envelope) is not { } payload) throw new FormatException("Checkpoint version is invalid.");
    // The digest covers the payload's exact bytes. It matches here only because Encode copies the
    // body into the envelope unchanged, so any reformatting of the payload fails this check.
    if (top.String("digest") != AcceptedCheckpoint.SourceHash(payload.GetRawText()))
      throw new FormatException("Checkpoint content digest is invalid.");

    var content = new Fields(payload, PayloadFields, [PendingDeletionsField, FullReadOwedField, SharedSnapshotValues.Field]);
    var outcome = new Fields(content["outcome"], OutcomeFields, ["pending_change_count"]);
    var shared = SharedRecoveryState.Read(content["shared_recovery_state"]);
    var recovery = shared.ReadEvidence(content["recovery_context"]);
    var inventory = content.Array("inventory").Select(entry => ReadEntry(entry, shared)).ToArray();
    var pending = content.Has(PendingDeletionsField)
      ? content.Array(PendingDeletionsField).Select(entry => ReadEntry(entry, shared)).ToArray()
      : [];
    // This must follow every ReadEvidence call (recovery context, inventory and pending
    // deletions), because Shared marks a table key used only while an evidence naming it is
    // composed. Moving it earlier would reject valid checkpoints.
    shared.RequireAllUsed();
    var documentKey = content.String("document_key");
    // Version-2 payloads may carry a value-referencing snapshot: copy
    // occurrences are substituted back from the occurrence list (digested with
    // the rest of the payload) before the snapshot decoder the legacy encoding
    // uses validates the result; legacy snapshots read unchanged.
    var snapshotJson = content.Has(SharedSnapshotValues.Field)
      ? SharedSnapshotValues.Read(content["snapshot"], content[SharedSnapshotValues.Field])
      : ReadDocument(content["snapshot"]);
    // ReadDocument returns null for a JSON null snapshot; the shared-values path never returns
    // null.
    if (snapshotJson is null) throw new FormatException("Checkpoint has no evaluated model.");
    return new AcceptedCheckpointContent(
      documentKey,
      snapshotJson,
      inventory, ReadVersions(content["native_versions"]),
      new AcceptedCheckpointOutcome(
        outcome.String("native_operation_id"),
        outcome.String("operation_id"),
        outcome.String("intent_digest"),
        outcome.String("accepted_base_hash")) {
        PendingChangeCount = outcome.Has("pending_change_count") ? outcome.Int("pending_change_count") : 0
      },
      content.String("wire_schema_hash"),
      content.Int("native_read_version"),
      content.String("command_fingerprint_version"),
      recovery,
      pending,
      // `full_read_owed` (NATIVE_SERVER.md `BeginAttempt`) is written only
      // when true, so its absence is the default and a present field can
      // only mean owed.
      content.Has(FullReadOwedField) && OnlyTrue(content.Bool(FullReadOwedField)));
  }
  /// <summary>
  /// A written false is refused because the writer never emits one. Each content thus has one
  /// encoding and one digest.
  /// </summary>
  private static bool OnlyTrue(bool written) => written
    ? true
    : throw new FormatException("Checkpoint field 'full_read_owed' is written only when true.");

  private static void WritePayload(Utf8JsonWriter writer, AcceptedCheckpointContent content) {
    // One table for every recovery evidence of the body (each entry's and
    // the recovery context's): a subtree repeated across entries or evidences
    // is stored once, by reference; evidences stay independently readable.
    var recoveryEvidences = content.Inventory.Concat(content.PendingDeletions)
      .Select(entry => entry.RecoveryEvidenceJson)
      .Append(content.RecoveryContextJson)
      .ToArray();
    var shared = SharedRecoveryState.For(recoveryEvidences);
    writer.WriteStartObject();
    writer.WriteString("document_key", content.DocumentKey);
    writer.WriteString("wire_schema_hash", content.WireSchemaHash);
    writer.WriteNumber("native_read_version", content.NativeReadVersion);
    writer.WriteString("command_fingerprint_version", content.CommandFingerprintVersion);
    writer.WriteStartObject("outcome");
    writer.WriteString("native_operation_id", content.Outcome.NativeOperationId);
    writer.WriteString("operation_id", content.Outcome.OperationId);
    writer.WriteString("intent_digest", content.Outcome.IntentDigest);
    writer.WriteString("accepted_base_hash", content.Outcome.AcceptedBaseHash);
    // Zero is omitted, and an absent field reads back as 0.
    if (content.Outcome.PendingChangeCount > 0) {
      writer.WriteNumber("pending_change_count", content.Outcome.PendingChangeCount);
    }
    writer.WriteEndObject();
    // A snapshot that repeats an identical deep subtree stores that subtree
    // once and references it: the top subtree of a full read repeats its
    // model tree, and an unreferenced checkpoint carbon-copies the whole
    // document a second time — past Int32.MaxValue bytes (and the host's IPC
    // frame ceiling) for a project the live read admits.
    var dedupedSnapshot = AcceptedDesignForms.SharedOf(content.SnapshotJson);
    writer.WritePropertyName("snapshot");
    if (dedupedSnapshot is null) WriteDocument(writer, content.SnapshotJson);
    else dedupedSnapshot.WriteSnapshot(writer);
    if (dedupedSnapshot is not null) {
      // The occurrence list accompanies the stored snapshot: it names each
      // repeated subtree's additional occurrences by location, while every
      // separately stored value stays whole and independently readable.
      writer.WritePropertyName("shared_snapshot_values");
      dedupedSnapshot.WriteTable(writer);
    }
    writer.WritePropertyName("native_versions");
    WriteVersions(writer, content.NativeVersions);
    writer.WritePropertyName("shared_recovery_state");
    shared.WriteTable(writer);
    writer.WritePropertyName("recovery_context");
    shared.WriteEvidence(writer, content.RecoveryContextJson);
    WriteEntries(writer, "inventory", content.Inventory, shared);
    // An empty list is omitted, and an absent field reads back as empty.
    if (content.PendingDeletions.Length > 0)
      WriteEntries(writer, PendingDeletionsField, content.PendingDeletions, shared);
    if (content.FullReadOwed) writer.WriteBoolean(FullReadOwedField, true);
    writer.WriteEndObject();
  }

  private static void WriteEntries(
    Utf8JsonWriter writer, string name, NativeCheckpointEntry[] entries, SharedRecoveryState shared) {
    writer.WriteStartArray(name);
    foreach (var entry in entries) {
      writer.WriteStartObject();
      writer.WriteString("native_unique_id", entry.NativeUniqueId);
      writer.WriteString("source_name", entry.SourceName);
      writer.WriteString("design_uid", entry.DesignUid);
      writer.WriteString("server_key", entry.ServerKey);
      writer.WriteBoolean("owned", entry.Owned);
      writer.WriteBoolean("supported", entry.Supported);
      writer.WriteString("applied_fingerprint", entry.AppliedFingerprint);
      writer.WritePropertyName("read_evidence");
      WriteDocument(writer, entry.ReadEvidenceJson);
      writer.WritePropertyName("recovery_evidence");
      shared.WriteEvidence(writer, entry.RecoveryEvidenceJson);
      writer.WritePropertyName("destructive_evidence");
      WriteDocument(writer, entry.DestructiveEvidenceJson);
      // `masked_destructive_evidence` (NATIVE_SERVER.md `delete_rationale`) is
      // written only when owed, so a checkpoint whose owed rationale matched
      // the ordinary one stays byte-identical to one written before it
      // existed, exactly as `full_read_owed` is written only when true.
      if (entry.MaskedDestructiveEvidenceJson is not null) {
        writer.WritePropertyName(MaskedDestructiveEvidenceField);
        WriteDocument(writer, entry.MaskedDestructiveEvidenceJson);
      }
      writer.WriteEndObject();
    }
    writer.WriteEndArray();
  }

  private static NativeCheckpointEntry ReadEntry(JsonElement element, SharedRecoveryState shared) {
    var entry = new Fields(element, EntryFields, [MaskedDestructiveEvidenceField]);
    return new NativeCheckpointEntry(
      entry.String("native_unique_id"),
      entry.String("source_name"),
      entry.NullableString("design_uid"),
      entry.String("server_key"),
      entry.Bool("owned"),
      entry.Bool("supported"),
      entry.String("applied_fingerprint"),
      ReadDocument(entry["read_evidence"]) ?? throw new FormatException("Native read evidence is missing.")) {
      RecoveryEvidenceJson = shared.ReadEvidence(entry["recovery_evidence"]),
      DestructiveEvidenceJson = ReadDocument(entry["destructive_evidence"]),
      MaskedDestructiveEvidenceJson = entry.Has(MaskedDestructiveEvidenceField)
        ? ReadDocument(entry[MaskedDestructiveEvidenceField])
        : null
    };
  }

  /// Evidence is written as JSON when it is JSON and as a string when it is not.
  private static void WriteDocument(Utf8JsonWriter writer, string? text) {
    if (text is null) writer.WriteNullValue();
    else if (AcceptedCheckpointEvidence.IsJsonDocument(text)) writer.WriteRawValue(text, true);
    else writer.WriteStringValue(text);
  }
  /// <summary>
  /// Only null, text, objects and arrays read back; any other value kind fails Decode.
  /// </summary>
  private static string? ReadDocument(JsonElement value) => value.ValueKind switch {
    JsonValueKind.Null => null,
    JsonValueKind.String => value.GetString(),
    JsonValueKind.Object or JsonValueKind.Array => value.GetRawText(),
    _ => throw new FormatException("Checkpoint evidence must be a JSON document or text.")
  };

  private static void WriteVersions(Utf8JsonWriter writer, IReadOnlyDictionary<string, Guid?> versions) {
    // OfType<Guid> drops null versions, which are written as a JSON null per element rather than
    // as an index. Distinct "N" strings sorted ordinally make the output independent of dictionary
    // order, so equal content gives equal bytes and an equal digest. Example: "7-a" and "7-b" at
    // version G, plus "9" with none, write
    // {"versions":[G],"elements":{"":{"9":null},"7":{"a":0,"b":0}}}.
    var guids = versions.Values.OfType<Guid>().Select(version => version.ToString("N")).Distinct(StringComparer.Ordinal)
      .OrderBy(value => value, StringComparer.Ordinal).ToArray();
    var indexes = guids.Select((version, index) => (version, index))
      .ToDictionary(row => row.version, row => row.index, StringComparer.Ordinal);
    writer.WriteStartObject();
    writer.WriteStartArray("versions");
    foreach (var version in guids) writer.WriteStringValue(version);
    writer.WriteEndArray();
    writer.WriteStartObject("elements");
    var elements = versions
      .Select(pair => (Episode: SplitUniqueId(pair.Key).Episode, Change: SplitUniqueId(pair.Key).Change, Version: pair.Value))
      .GroupBy(row => row.Episode, StringComparer.Ordinal).OrderBy(group => group.Key, StringComparer.Ordinal);
    foreach (var episode in elements) {
      writer.WriteStartObject(episode.Key);
      foreach (var element in episode.OrderBy(row => row.Change, StringComparer.Ordinal)) {
        if (element.Version is { } version) writer.WriteNumber(element.Change, indexes[version.ToString("N")]);
        else writer.WriteNull(element.Change);
      }
      writer.WriteEndObject();
    }
    writer.WriteEndObject();
    writer.WriteEndObject();
  }
  private static Dictionary<string, Guid?> ReadVersions(JsonElement value) {
    var fields = new Fields(value, ["versions", "elements"]);
    var versions = fields.Array("versions").Select(version => version.ValueKind == JsonValueKind.String
      && Guid.TryParseExact(version.GetString(), "N", out var parsed) ? parsed
      : throw new FormatException("Native census version is not a GUID.")).ToArray();
    // The writer emits each GUID once, so a repeated GUID is refused.
    if (versions.Distinct().Count() != versions.Length) throw new FormatException("Native census repeats a version.");
    var elements = fields["elements"];
    if (elements.ValueKind != JsonValueKind.Object) throw new FormatException("Native census elements must be an object.");
    var result = new Dictionary<string, Guid?>(StringComparer.Ordinal);
    var referenced = new HashSet<int>();
    foreach (var episode in elements.EnumerateObject()) {
      if (episode.Value.ValueKind != JsonValueKind.Object) throw new FormatException("Native census episode must be an object.");
      foreach (var change in episode.Value.EnumerateObject()) {
        var id = episode.Name.Length == 0 ? change.Name : episode.Name + "-" + change.Name;
        Guid? resolved = null;
        if (change.Value.ValueKind != JsonValueKind.Null) {
          if (change.Value.ValueKind != JsonValueKind.Number || !change.Value.TryGetInt32(out var index)
            || index < 0 || index >= versions.Length) throw new FormatException("Native census names no recorded version.");
          referenced.Add(index);
          resolved = versions[index];
        }
        var split = SplitUniqueId(id);
        // Splitting the rebuilt id must return this same episode and change, so each UniqueId has
        // one encoding. Episode "a" with change "b-c" rebuilds "a-b-c", which splits as "a-b" and
        // "c" and is refused.
        if (split.Episode != episode.Name || split.Change != change.Name || !result.TryAdd(id, resolved))
          throw new FormatException("Native census has a non-canonical or duplicate UniqueId.");
      }
    }
    // The writer lists only versions some element holds, so a table entry no element references is
    // refused.
    if (referenced.Count != versions.Length) throw new FormatException("Native census records a version no element has.");
    return result;
  }
  private static (string Episode, string Change) SplitUniqueId(string id) {
    var divider = id.LastIndexOf('-');
    // The episode is the text before the last '-'. An id with no '-', or whose only '-' comes
    // first, goes whole under the empty episode: "-5" splits as ("", "-5").
    return divider > 0 ? (id[..divider], id[(divider + 1)..]) : ("", id);
  }

  private static string Write(Action<Utf8JsonWriter> write) => Encoding.UTF8.GetString(WriteBuffer(write).WrittenSpan);
  private static ArrayBufferWriter<byte> WriteBuffer(Action<Utf8JsonWriter> write) {
    var buffer = new ArrayBufferWriter<byte>();
    // Disposing the writer flushes it before the buffer is returned. WrittenSpan read while the
    // writer is still live can miss pending bytes.
    using (var writer = new Utf8JsonWriter(buffer)) write(writer);
    return buffer;
  }

  private sealed class Fields {
    private readonly Dictionary<string, JsonElement> _values = new(StringComparer.Ordinal);
    internal Fields(JsonElement value, string[] names, string[]? optional = null) {
      optional ??= [];
      if (value.ValueKind != JsonValueKind.Object) throw new FormatException("Checkpoint section must be an object.");
      foreach (var property in value.EnumerateObject()) {
        if (!(names.Contains(property.Name, StringComparer.Ordinal) || optional.Contains(property.Name, StringComparer.Ordinal))
          || !_values.TryAdd(property.Name, property.Value))
          throw new FormatException($"Checkpoint has an unknown or repeated field '{property.Name}'.");
      }
      // Every key here is already known and distinct, so this counts only the required ones. With
      // pending_deletions present, 11 values minus 1 present optional must equal the 10 required
      // names.
      if (_values.Count - optional.Count(Has) != names.Length) throw new FormatException("Checkpoint is missing a field.");
    }
    internal bool Has(string name) => _values.ContainsKey(name);
    internal JsonElement this[string name] => _values[name];
    internal string String(string name) => NullableString(name) ?? throw new FormatException($"Checkpoint field '{name}' is missing.");
    internal string? NullableString(string name) => _values[name].ValueKind switch {
      JsonValueKind.String => _values[name].GetString(),
      JsonValueKind.Null => null,
      _ => throw new FormatException($"Checkpoint field '{name}' must be text.")
    };
    internal bool Bool(string name) => _values[name].ValueKind switch {
      JsonValueKind.True => true, JsonValueKind.False => false,
      _ => throw new FormatException($"Checkpoint field '{name}' must be true or false.")
    };
    internal int Int(string name) => _values[name].ValueKind == JsonValueKind.Number && _values[name].TryGetInt32(out var value)
      ? value : throw new FormatException($"Checkpoint field '{name}' must be an integer.");
    internal IEnumerable<JsonElement> Array(string name) =>
      _values[name].ValueKind == JsonValueKind.Array ? _values[name].EnumerateArray()
      : throw new FormatException($"Checkpoint field '{name}' must be a list.");
  }

  /// <summary>The one table of the body's shared recovery state: a `state`
  /// entry that two or more recovery evidences hold with identical content is
  /// stored once, by key, and each evidence that holds it writes only its
  /// key. Reading composes every evidence back into its full text and
  /// requires each stored entry to be named.</summary>
  private sealed class SharedRecoveryState {
    private readonly SortedDictionary<string, string> _table;
    private readonly Dictionary<string, RecoveryParts> _decomposed;
    private readonly HashSet<string> _used = new(StringComparer.Ordinal);
    private SharedRecoveryState(SortedDictionary<string, string> table, Dictionary<string, RecoveryParts>? decomposed = null) {
      _table = table;
      _decomposed = decomposed ?? [];
    }
    internal static SharedRecoveryState For(IEnumerable<string> evidences) {
      Dictionary<string, RecoveryParts> decomposed = new(ReferenceEqualityComparer.Instance);
      var pool = new HashSet<string>(StringComparer.Ordinal);
      // The pool counters describe only the most recent For on this thread: characters are reset
      // here, and strings are set after the loop.
      t_recoveryPoolCharacters = 0;
      Dictionary<string, (string Value, int Uses, bool Identical)> values = new(StringComparer.Ordinal);
      foreach (var evidence in evidences.OfType<string>()) {
        if (!decomposed.TryGetValue(evidence, out var parts)) {
          parts = Decompose(evidence, text => {
            // Equal keys and values across evidences end up as one string instance.
            if (pool.TryGetValue(text, out var existing)) return existing;
            pool.Add(text);
            t_recoveryPoolCharacters += text.Length;
            return text;
          });
          decomposed.Add(evidence, parts);
        }
        foreach (var (key, value) in parts.State ?? []) {
          // A key is shared only when two or more evidences hold it and every holder's raw value
          // is identical. If "k" is {"x":1} in two evidences, it is stored once and each writes
          // ["k"]; if one holds {"x":2}, each writes ["k", value] in full. The same instance
          // passed twice counts twice.
          values[key] = values.TryGetValue(key, out var row)
            ? row with { Uses = row.Uses + 1, Identical = row.Identical && row.Value == value }
            : (value, 1, true);
        }
      }
      t_recoveryPoolStrings = pool.Count;
      return new SharedRecoveryState(new SortedDictionary<string, string>(values
        .Where(row => row.Value.Uses > 1 && row.Value.Identical).ToDictionary(row => row.Key, row => row.Value.Value),
        StringComparer.Ordinal), decomposed);
    }
    private readonly record struct RecoveryParts(
      KeyValuePair<string, string>[]? State, KeyValuePair<string, string>[] Properties);
    internal static SharedRecoveryState Read(JsonElement value) {
      if (value.ValueKind != JsonValueKind.Object) throw new FormatException("Shared recovery state must be an object.");
      var values = new SortedDictionary<string, string>(StringComparer.Ordinal);
      foreach (var property in value.EnumerateObject()) values.Add(property.Name, property.Value.GetRawText());
      return new SharedRecoveryState(values);
    }
    internal void WriteTable(Utf8JsonWriter writer) {
      writer.WriteStartObject();
      // Each stored value is written whole, exactly as the evidences that
      // share it held it.
      foreach (var (key, json) in _table) {
        writer.WritePropertyName(key);
        writer.WriteRawValue(json, true);
      }
      writer.WriteEndObject();
    }
    internal void WriteEvidence(Utf8JsonWriter writer, string? evidence) {
      if (evidence is null) {
        writer.WriteNullValue();
        return;
      }
      // The lookup is by reference, so the string passed here must be the very instance handed to
      // For; an equal string built elsewhere throws KeyNotFoundException. Null evidences are
      // handled above and never reach it.
      var parts = _decomposed[evidence];
      // Evidences that could not be decomposed (unparseable, no "state" object, or not
      // reassembling exactly) have null State. They, and evidences holding no shared key, are
      // written in their own form.
      if (parts.State is not { } state || !state.Any(entry => _table.ContainsKey(entry.Key))) {
        WriteDocument(writer, evidence);
        return;
      }
      writer.WriteStartObject();
      foreach (var (name, json) in parts.Properties) {
        if (json is not null) {
          writer.WritePropertyName(name);
          writer.WriteRawValue(json, true);
          continue;
        }
        // The null placeholder marks where "state" sat, so the rewritten object keeps the original
        // property order. Each entry becomes [key] when the table holds it and [key, value]
        // otherwise. Example: {"a":1,"state":{"k":…,"m":2}} with "k" shared writes
        // {"a":1,"state":[["k"],["m",2]]}.
        writer.WriteStartArray("state");
        foreach (var (key, value) in state) {
          writer.WriteStartArray();
          writer.WriteStringValue(key);
          if (!_table.ContainsKey(key)) writer.WriteRawValue(value, true);
          writer.WriteEndArray();
        }
        writer.WriteEndArray();
      }
      writer.WriteEndObject();
    }
    internal string? ReadEvidence(JsonElement value) {
      // Only an object whose "state" is an array is read as decomposed. Anything else is taken as
      // a whole document.
      if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty("state", out var entries)
        || entries.ValueKind != JsonValueKind.Array) return ReadDocument(value);
      var state = new List<KeyValuePair<string, string>>();
      foreach (var entry in entries.EnumerateArray()) {
        if (entry.ValueKind != JsonValueKind.Array || entry.GetArrayLength() is not (1 or 2)
          || entry[0].ValueKind != JsonValueKind.String)
          throw new FormatException("A recovery state entry must be [key] or [key, value].");
        var key = entry[0].GetString()!;
        // [key] takes its value from the table and marks the key used; [key, value] carries the
        // value inline.
        state.Add(KeyValuePair.Create(key, entry.GetArrayLength() == 2 ? entry[1].GetRawText() : Shared(key)));
      }
      return Compose(value, state);
    }
    internal void RequireAllUsed() {
      if (_used.Count != _table.Count)
        throw new FormatException("Shared recovery state holds an entry no evidence names.");
    }
    private string Shared(string key) {
      if (!_table.TryGetValue(key, out var value))
        throw new FormatException("A recovery state entry names no shared state.");
      _used.Add(key);
      return value;
    }
    private static RecoveryParts Decompose(string evidence, Func<string, string> intern) {
      try {
        using var document = ParseRecovery(evidence);
        if (document.RootElement.ValueKind != JsonValueKind.Object
          || !document.RootElement.TryGetProperty("state", out var stateValue)
          || stateValue.ValueKind != JsonValueKind.Object) return default;
        var entries = stateValue.EnumerateObject()
          .Select(entry => KeyValuePair.Create(entry.Name, entry.Value.GetRawText())).ToArray();
        // Shared only when the decomposition reassembles this exact text: the
        // store passes an evidence through and the refusal logging dumps
        // `value`, so rebuilding one's bytes is a contract.
        if (!AcceptedEvidenceForms.CanShare(evidence, () =>
          Compose(document.RootElement, entries) == evidence)) return default;
        // Interning happens only after the reassembly check, so text from evidences kept whole
        // never enters the pool or its counters.
        for (var i = 0; i < entries.Length; i++) {
          var (key, value) = entries[i];
          entries[i] = KeyValuePair.Create(intern(key), intern(value));
        }
        var properties = document.RootElement.EnumerateObject().Select(property =>
          KeyValuePair.Create(intern(property.Name), property.Name == "state" ? null : intern(property.Value.GetRawText()))).ToArray();
        return new RecoveryParts(entries, properties);
      } catch (JsonException) {
        // An evidence that is not JSON is kept whole rather than failing the save.
        return default;
      }
    }
    private static string Compose(JsonElement evidence, IReadOnlyList<KeyValuePair<string, string>> state) => Write(
      writer => {
        writer.WriteStartObject();
        foreach (var property in evidence.EnumerateObject()) {
          writer.WritePropertyName(property.Name);
          if (property.Name != "state") writer.WriteRawValue(property.Value.GetRawText(), true);
          else {
            writer.WriteStartObject();
            foreach (var (key, value) in state) {
              writer.WritePropertyName(key);
              writer.WriteRawValue(value, true);
            }
            writer.WriteEndObject();
          }
        }
        writer.WriteEndObject();
      });
  }

  /// <summary>A snapshot whose nested containers of at least
  /// <see cref="SmallestSharedBytes"/> repeat elsewhere in it: each repeated
  /// value is stored once in a table, every occurrence of it in the stored
  /// snapshot is replaced by a `null` whose offset the table records, and
  /// reading splices the values back. A snapshot over
  /// <see cref="MaximumSnapshotBytes"/>, written or expanded, is refused.</summary>
  internal sealed class SharedSnapshotValues {
    /// <summary>The version-2 payload field that carries an occurrence list.</summary>
    internal const string Field = "shared_snapshot_values";
    /// Below a kilobyte a copy saves less than its reference and path cost.
    internal const int SmallestSharedBytes = 1024;
    internal const long MaximumSnapshotBytes = 512L * 1024 * 1024;
    /// <summary>
    /// throwOnInvalidBytes makes text with a lone surrogate throw instead of being silently
    /// substituted, so the stored bytes never differ from the text.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// The placeholder that marks each occurrence in the stored snapshot.
    private static readonly byte[] NullToken = "null"u8.ToArray();
    private readonly byte[] _source;
    private readonly (int Offset, int Length)[] _values;
    private readonly int[] _holeValues;
    private readonly byte[] _stored;
    private readonly int[] _holeOffsets;
    /// Write-side only: the source, its distinct repeated values, and the
    /// stored form with each occurrence replaced by `null`.
    private SharedSnapshotValues(byte[] source, (int Offset, int Length)[] values,
      (int Offset, int Length, int Value)[] holes) {
      _source = source;
      _values = values;
      _holeValues = [.. holes.Select(hole => hole.Value)];
      _holeOffsets = new int[holes.Length];
      _stored = Splice(source, [.. holes.Select(hole => (hole.Offset, hole.Length, (ReadOnlyMemory<byte>)NullToken))], _holeOffsets);
    }

    /// <summary>The occurrence form of a snapshot and its table, or null
    /// when it is not a container document or no nested container of
    /// sufficient size occurs twice without overlapping.
    ///
    /// <see cref="CheckpointTooLargeException"/> when the snapshot alone is
    /// over the limit.</summary>
    internal static SharedSnapshotValues? Of(string snapshotJson, long maximumSnapshotBytes = MaximumSnapshotBytes) {
      // Counting first refuses an oversized snapshot before its bytes are allocated. 512L * 1024 *
      // 1024 is 536,870,912 bytes.
      long snapshotBytes = Utf8.GetByteCount(snapshotJson);
      if (snapshotBytes > maximumSnapshotBytes)
        throw new CheckpointTooLargeException(snapshotBytes, maximumSnapshotBytes);
      var source = Utf8.GetBytes(snapshotJson);
      if (Containers(source) is not { } enclosed) return null;
      // Content identity, not slice merging: one repeated value embedded in
      // different structures has slices no nesting relates.
      SliceComparer comparer = new(source);
      Dictionary<(int Offset, int Length), int> counts = new(comparer);
      foreach (var slice in enclosed) counts[slice] = counts.TryGetValue(slice, out var count) ? count + 1 : 1;
      // Containers records each container as it closes, so inner ones come first. Sorting by start
      // offset puts each outer container ahead of those it encloses, which the end check below
      // relies on. Example: a repeated container at offset 10 with length 3000 sets end to 3010,
      // and any repeat starting before 3010 lies inside it and is skipped.
      enclosed.Sort((left, right) => left.Offset.CompareTo(right.Offset));
      var roots = new List<(int Offset, int Length)>();
      Dictionary<(int Offset, int Length), int> uses = new(comparer);
      var end = 0;
      // In document order: a repeated value takes its outermost occurrence,
      // and repeated values inside one already taken are skipped.
      foreach (var slice in enclosed) {
        if (slice.Offset < end || counts[slice] < 2) continue;
        roots.Add(slice);
        uses[slice] = uses.TryGetValue(slice, out var used) ? used + 1 : 1;
        end = slice.Offset + slice.Length;
      }
      Dictionary<(int Offset, int Length), int> indexes = new(comparer);
      List<(int Offset, int Length)> unique = [];
      List<(int Offset, int Length, int Value)> holes = [];
      // Only content taken as a root at least twice becomes a hole. A value whose other copy lay
      // inside an already taken root has one root left, and replacing a single occurrence saves
      // nothing; Read would also refuse a value named fewer than twice.
      foreach (var slice in roots.Where(slice => uses[slice] > 1)) {
        if (!indexes.TryGetValue(slice, out var value)) {
          value = unique.Count;
          indexes.Add(slice, value);
          unique.Add(slice);
        }
        holes.Add((slice.Offset, slice.Length, value));
      }
      return holes.Count == 0 ? null : new SharedSnapshotValues(source, [.. unique], [.. holes]);
    }
    internal void WriteSnapshot(Utf8JsonWriter writer) => writer.WriteRawValue(_stored, true);
    internal void WriteTable(Utf8JsonWriter writer) {
      writer.WriteStartObject();
      writer.WriteStartArray("values");
      foreach (var (offset, length) in _values) writer.WriteRawValue(_source.AsSpan(offset, length), true);
      writer.WriteEndArray();
      writer.WriteStartArray("holes");
      for (var i = 0; i < _holeOffsets.Length; i++) {
        writer.WriteStartArray();
        writer.WriteNumberValue(_holeOffsets[i]);
        writer.WriteNumberValue(_holeValues[i]);
        writer.WriteEndArray();
      }
      writer.WriteEndArray();
      writer.WriteEndObject();
    }
    /// <summary><paramref name="source"/> with each cut replaced by its bytes;
    /// when <paramref name="offsets"/> is given, it receives each cut's offset
    /// in the result.</summary>
    private static byte[] Splice(byte[] source, (int Offset, int Length, ReadOnlyMemory<byte> Bytes)[] cuts, int[]? offsets = null) {
      // The size is summed in long, so many cuts cannot overflow int before the array is sized.
      // Cuts must be ascending and non-overlapping, as the copy from read to offset presumes.
      var spliced = new byte[source.Length + cuts.Sum(cut => cut.Bytes.Length - (long)cut.Length)];
      int read = 0, write = 0;
      for (var i = 0; i < cuts.Length; i++) {
        var (offset, length, bytes) = cuts[i];
        source.AsSpan(read, offset - read).CopyTo(spliced.AsSpan(write));
        write += offset - read;
        // Holes are recorded as offsets in the stored form, not the source. Example:
        // {"a":X,"b":X}, with X a 2000-byte object, is stored as {"a":null,"b":null} with holes
        // [[5,0],[14,0]] and values [X].
        if (offsets is not null) offsets[i] = write;
        bytes.Span.CopyTo(spliced.AsSpan(write));
        write += bytes.Length;
        read = offset + length;
      }
      source.AsSpan(read).CopyTo(spliced.AsSpan(write));
      return spliced;
    }
    /// <summary>Every nested container's raw bytes, nested containers only
    /// — JSON's two container kinds are exactly what recursive structure
    /// routes through, so no byte count decides where a value ends.
    /// Null when the document will not parse: the inline path validates it.</summary>
    private static List<(int Offset, int Length)>? Containers(byte[] source) {
      // A scalar document holds no repeated structure worth the indirection,
      // and indexing source[0] below presumes at least two bytes.
      if (source.Length < 2
        || (source[0] != '{' || source[^1] != '}') && (source[0] != '[' || source[^1] != ']')) return null;
      var enclosed = new List<(int Offset, int Length)>();
      var open = new Stack<int>();
      var reader = new Utf8JsonReader(source);
      try {
        while (reader.Read()) {
          switch (reader.TokenType) {
            case JsonTokenType.StartObject or JsonTokenType.StartArray:
              open.Push((int)reader.TokenStartIndex);
              break;
            case JsonTokenType.EndObject or JsonTokenType.EndArray:
              var offset = open.Pop();
              // The opening bracket's TokenStartIndex and the BytesConsumed just past the closing
              // bracket give a length covering both brackets. Example: "{}" at offset 7 is (7, 2).
              var length = (int)reader.BytesConsumed - offset;
              // The root container is the snapshot itself, and a container
              // under a kilobyte costs more to reference than to repeat.
              if (open.Count > 0 && length >= SmallestSharedBytes) enclosed.Add((offset, length));
              break;
          }
        }
      } catch (JsonException) {
        return null;
      }
      return enclosed;
    }
    /// <summary>The snapshot's JSON text from its stored form and occurrence
    /// list. Every value must be a container named at least twice, no hole
    /// may name a value out of range, the expanded snapshot must stay within
    /// <paramref name="maximumSnapshotBytes"/>, and every hole must be a
    /// `null` of the stored form, in order.</summary>
    internal static string Read(JsonElement stored, JsonElement table, long maximumSnapshotBytes = MaximumSnapshotBytes) {
      // A snapshot is the checkpoint's evaluated model, a JSON object (older
      // checkpoints a JSON array); anything else has no interface text.
      if (stored.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array))
        throw new FormatException("A shared snapshot must be a JSON object or array.");
      var fields = new Fields(table, ["values", "holes"]);
      byte[][] values = [.. fields.Array("values").Select(value => value.ValueKind switch {
        JsonValueKind.Object or JsonValueKind.Array => Utf8.GetBytes(value.GetRawText()),
        _ => throw new FormatException("A shared snapshot value must be a JSON object or array.")
      })];
      (int Offset, int Value)[] holes = [.. fields.Array("holes").Select(Hole)];
      // Hole offsets are relative to this raw text. They line up with the writer's offsets only
      // because WriteSnapshot copies the stored bytes unchanged and GetRawText returns them as
      // they appear.
      var stored_ = Utf8.GetBytes(stored.GetRawText());
      var referenced = new int[values.Length];
      // The expanded length, checked before Splice copies a byte.
      var expanded = (long)stored_.Length;
      foreach (var (_, value) in holes) {
        if (value < 0 || value >= values.Length) throw new FormatException("A snapshot hole names no shared value.");
        referenced[value]++;
        expanded += values[value].Length - NullToken.Length;
      }
      // This matches the writer, which creates a value only when it fills two or more holes.
      if (referenced.Any(count => count < 2))
        throw new FormatException("A shared snapshot value is named fewer than twice.");
      if (expanded > maximumSnapshotBytes)
        throw new FormatException(
          $"The checkpoint's snapshot expands to {expanded} bytes, over the {maximumSnapshotBytes}-byte limit.");
      // This runs before Splice because it proves what Splice assumes: the holes are ascending,
      // distinct, and each sits on a real null token. A reader is needed rather than a byte
      // comparison, since a "null" inside a string literal is not a Null token.
      RequireNullTokens(stored_, holes);
      return Utf8.GetString(Splice(stored_, [.. holes.Select(hole => (hole.Offset, NullToken.Length, (ReadOnlyMemory<byte>)values[hole.Value]))]));
    }
    private static (int Offset, int Value) Hole(JsonElement hole) =>
      hole.ValueKind == JsonValueKind.Array && hole.GetArrayLength() == 2
      && hole[0].ValueKind == JsonValueKind.Number && hole[0].TryGetInt32(out var offset)
      && hole[1].ValueKind == JsonValueKind.Number && hole[1].TryGetInt32(out var value)
        ? (offset, value) : throw new FormatException("A snapshot hole must be [offset, value].");
    /// <summary>Every named offset holds a `null`: the only text a snapshot's
    /// own model could write down there is the token this promises, so a
    /// spurious or misordered hole — one that would turn model bytes into a
    /// value's — fails here instead of reading as a different model.</summary>
    private static void RequireNullTokens(byte[] body, (int Offset, int Value)[] holes) {
      var reader = new Utf8JsonReader(body);
      var next = 0;
      while (next < holes.Length && reader.Read())
        if (reader.TokenType == JsonTokenType.Null && reader.TokenStartIndex == holes[next].Offset) next++;
      if (next != holes.Length) throw new FormatException("A snapshot hole is not a null value of the stored snapshot, in order.");
    }
    /// <summary>Equality and hashing of slices of the source by their bytes,
    /// without copying them.</summary>
    private sealed class SliceComparer(byte[] source) : IEqualityComparer<(int Offset, int Length)> {
      /// <summary>
      /// Equality and hashing read the slice bytes in place. Each nested container is hashed over
      /// its full length, so hashing cost grows with nesting depth times size.
      /// </summary>
      public bool Equals((int Offset, int Length) left, (int Offset, int Length) right) =>
        left.Length == right.Length && source.AsSpan(left.Offset, left.Length).SequenceEqual(source.AsSpan(right.Offset, right.Length));
      public int GetHashCode((int Offset, int Length) slice) {
        var hash = new HashCode();
        hash.AddBytes(source.AsSpan(slice.Offset, slice.Length));
        return hash.ToHashCode();
      }
    }
  }
}
