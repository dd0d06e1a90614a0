using System.Text.Json;

namespace RevitAddin.Update;

/// <summary>
/// One file a payload offers, and the only import authority in the build: what an everyday
/// payload does is import a file a payload like this lists, sized and hashed first, under the
/// writable scripts folder of a Revit year no more than the manifest's <c>revit_years</c>
/// names.
/// </summary>
/// <param name="Path">
/// The file's location under the payload's own folder on the release branch — forward slashes,
/// <c>addin/AgentClient.cs</c> rather than the containing folder. Also where it lands in the
/// scripts folder: the same relative path.
/// </param>
/// <param name="Sha256">
/// The file's SHA-256, lowercase hex exactly like git's blob id — the value an everyday
/// payload's import verification compares against the bytes it read.
/// </param>
/// <param name="Size">
/// The file's length in bytes. Nothing reads past it, and the merge refuses a payload whose
/// file is longer than <see cref="PayloadManifest.MaxFileBytes"/>.
/// </param>
public sealed record PayloadFile(string Path, string Sha256, long Size);

/// <summary>
/// One assembly a payload offers, and the contract its own description promises.
/// </summary>
/// <param name="Name">
/// The assembly's simple name, without the dll extension — the same string the loader's
/// <c>Assemblies[].Name</c> uses.
/// </param>
/// <param name="Path">
/// The assembly's own file under the payload's folder on the release branch — the same path
/// <see cref="PayloadFile.Path"/> names it by, and the one a merge hashes its bytes by.
/// </param>
/// <param name="Sha256">
/// The SHA-256 every connected copy of this Revit year must load — lowercase hex exactly like
/// git's blob id, so any holder can verify the bytes, and the value the loader's
/// <c>Assemblies[].Sha256</c> carries.
/// </param>
public sealed record PayloadAssemblyFile(string Name, string Path, string Sha256);

/// <summary>
/// What one payload on the release branch describes, read off its manifest.
/// </summary>
/// <remarks>
/// The manifest is the whole contract a payload makes — the loader API version its files
/// assume, the security floor they carry, and every file an everyday payload is allowed to
/// import. The updater and every connected everyday payload agree because both follow the
/// same payload — the author's own intent, stated once in the manifest — and because every
/// everyday payload is the same load-time attestation. So there is no agreement protocol
/// between them: a merge checks the manifests it merged against each other and against git's
/// own ancestry, then writes one resolved manifest into the release commit.
///
/// Immutable by construction: a payload's offer is what the branch says, and nothing in a
/// merge edits one in place.
///
/// The branch layout this describes is
/// <c>docs/proposals/0019-git-branch-update-and-release-plumbing.md</c>.
/// </remarks>
/// <param name="PayloadLabel">
/// The author's own words for this payload. The addin never parses it — git's branch name and
/// commit identity already say what the atomic payload identity reconstructs — but the
/// control UI needs something to show a person, and the commit subject is a poor one since
/// unrelated changes reuse <c>Update manifest from origin/main</c>.
/// </param>
/// <param name="SourceCommit">
/// The 40-character lowercase commit this payload was built from, derived from main's history
/// rather than written by hand so it cannot drift. It is also the <c>payloads/&lt;sha&gt;</c>
/// folder's name, which is what binds a payload's offer to its files.
/// </param>
/// <param name="Tfm">
/// The target framework every file under this payload was built for — one
/// <see cref="PayloadManifest.SupportedTfms"/> entry and consistent with every entry of
/// <see cref="PayloadManifest.TfmByRevitYear"/>. Every file a payload carries was built for
/// this TFM (Proposal 0017 §3); <see cref="RevitYears"/> decides which of those files any one
/// install imports. It rides the same commit as every file, and a change to it is a payload
/// change the merge reviews — never an everyday payload's import decision.
/// </param>
/// <param name="RevitYears">The Revit versions this payload's offer actually runs in.</param>
/// <param name="MinLoaderApiVersion">
/// The loader surface floor the payload's files assume. GitManifestBootstrapAddon refuses a
/// payload whose files would call a surface the on-disk addins no longer carry, before it
/// imports anything.
/// </param>
/// <param name="SecurityFloor">
/// The loader security floor this payload carries — the agent bundle's activation floor,
/// or 0 if the payload declares none. What an everyday payload's
/// manifest attestation compares against its own <c>SecurityFloor</c>, so a payload that
/// raised the floor and never reached the update writers still announces itself.
/// </param>
/// <param name="Files">
/// What this payload imports, in the payload's canonical order. Never empty — a payload with
/// nothing to offer is refused, so the release commit always carries what its branch's files
/// can be exactly reconstructed from.
///
/// A payload names only files that are really in its folder — a file it doesn't name is never
/// imported, so there is no omission an import could widen. That is also why the set is
/// exactly right without naming what "the scripts folder this Revit version needs" is: none
/// of that is knowable off the release branch — Revit's version year, and a script folder a
/// Revit version shares or disagrees with, live outside it — so the everyday payload the
/// manifest attests to decides all of it at the moment any one install exists: it imports
/// each of these files only under a Revit year below, and only a file it didn't already have
/// the exact bytes of — never a file it already had, changed or not.
/// 
/// An import never copies over a file its scripts folder already has: a file an install lost
/// is put back, but a file the install already has is never overwritten — every import adds
/// to the scripts folder, none changes anything already in it. So updating while a year runs
/// means editing nothing, starting updated means fewer imports, and what the install already
/// had is never at risk.
///
/// There is no release "the Addin": the years one payload offers change what it imports,
/// never how it is delivered, and the Addin carries no per-release state — Proposal 0021 §4.
/// 
/// </param>
public sealed record PayloadManifest(
    string PayloadLabel,
    string SourceCommit,
    string Tfm,
    IReadOnlyList<int> RevitYears,
    LoaderApiVersion MinLoaderApiVersion,
    long SecurityFloor,
    IReadOnlyList<PayloadFile> Files)
{
    /// <summary>
    /// The manifest contract's schema id — bumping it is a deliberate, reviewed change to the
    /// addin too, never a silent one. Moved from the updater's AddinManifest with that type.
    /// </summary>
    public const string SchemaId = "lanlafen-ai.addin-payload/1";

    /// <summary>
    /// Every target framework a payload may be built for — the framework its build ran under,
    /// which is exactly where its scripts folder must be on every year it claims. A payload
    /// naming anything else may not be switched to at all: its manifest is the only place that
    /// refusal is written down.
    /// </summary>
    private static readonly string[] SupportedTfms = ["net8.0-windows", "net10.0-windows"];

    /// <summary>
    /// The framework every Revit year this add-in installs runs — the only place the
    /// year-to-framework correspondence is written down. Every file a payload carries is built
    /// once, for one of these (<see cref="Tfm"/>, Proposal 0017 §3), and every one of those
    /// files lands under each claimed year's scripts folder. Recorded because the correspondence
    /// is about Revit's own supported years: when a year starts shipping another framework, the
    /// recorded fact is updated — and a payload's claim then changes with it, through that
    /// year's scripts folder and the merge's own TFM rule rather than through anyone's
    /// decision about what files exist.
    /// <para>This is a declared fact, deliberately not detected — it is the same correspondence
    /// <c>Tools/ToolRunner.cs</c> pins on its side, so assert both move together.</para>
    /// </summary>
    public static IReadOnlyDictionary<int, string> TfmByRevitYear { get; } = new Dictionary<int, string>
    {
        // 2025/2026 run Revit's .NET 8 host; 2027 is the first on .NET 10 (Proposal 0017 §3).
        [2025] = "net8.0-windows",
        [2026] = "net8.0-windows",
        [2027] = "net10.0-windows",
    };

    /// <summary>
    /// Must list exactly the names the readers ask for. A name a reader requires but this list
    /// lacks would always be refused as unknown.
    /// </summary>
    private static readonly string[] ManifestMembers =
        ["schema", "payload_label", "source_commit", "tfm", "revit_years", "min_loader_contract", "security_floor", "files"];

    private static readonly string[] FileMembers =
        ["path", "sha256", "size"];

    /// <summary>
    /// Longest payload label accepted — a display string, not an identifier, so the limit is
    /// about what a UI can show rather than about any format.
    /// </summary>
    private const int MaxLabelLength = 200;

    /// <summary>
    /// Longest file path accepted. 260 is the Windows MAX_PATH the rest of the suite already
    /// assumes, and a payload's files always live well under the branch root's own fixed
    /// prefix.
    /// </summary>
    private const int MaxPathLength = 260;

    /// <summary>
    /// The oldest and newest Revit versions a payload may list — wide enough for anything this
    /// add-in could ever run in, narrow enough that a mistyped year is refused rather than
    /// imported into a scripts folder that never reads it.
    /// </summary>
    internal const int MinRevitYear = 2024;
    internal const int MaxRevitYear = 2099;

    /// <summary>
    /// The length of a git SHA-1 object id in hex.
    /// </summary>
    private const int SourceCommitHexLength = 40;

    /// <summary>
    /// Reads and validates a payload manifest's JSON.
    /// </summary>
    /// <remarks>
    /// Unknown members are refused at every level rather than ignored, for the same reason the
    /// state and ledger do: a scripted merge misspells a field name, and a laxer reader would
    /// never notice. The schema id pins compatibility instead — a future manifest schema is a
    /// deliberate, reviewed change, not forward compatibility by tolerance.
    /// </remarks>
    /// <exception cref="FormatException">
    /// The text is not valid JSON, or any field is missing, of the wrong type, out of range, or
    /// unrecognized.
    /// </exception>
    public static PayloadManifest Parse(string json)
    {
        // Null or whitespace-only text is refused here with its own message instead of the JSON
        // reader's.
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new FormatException("Payload manifest JSON is empty.");
        }

        JsonDocument document;
        try
        {
            // Default options refuse comments and trailing commas, so only strict JSON gets
            // through.
            document = JsonDocument.Parse(json);
        }
        catch (JsonException exception)
        {
            throw new FormatException($"Payload manifest JSON is malformed: {exception.Message}", exception);
        }

        // The record holds only strings, numbers and lists, never a JsonElement. Disposing the
        // document here leaves nothing pointing into its rented buffers.
        using (document)
        {
            return FromRoot(document.RootElement);
        }
    }

    private static PayloadManifest FromRoot(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException($"The payload manifest must be a JSON object, got {root.ValueKind}.");
        }

        // Unknown members are refused before any field is read. A misspelled "tfn" is then
        // reported as not part of the contract rather than as "tfm is required".
        RefuseUnknownMembers(root, ManifestMembers, string.Empty);

        var schema = RequiredString(root, "schema");
        if (!string.Equals(schema, SchemaId, StringComparison.Ordinal))
        {
            throw new FormatException($"schema must be '{SchemaId}', got '{schema}'.");
        }

        // The tfm and years are read first so that the cross-check between them runs before the
        // remaining fields.
        string tfm = ReadTfm(root);
        var years = ReadRevitYears(root);
        // Must run after both reads, since it relies on the tfm being one of SupportedTfms. A year
        // inside the accepted range but absent from TfmByRevitYear, such as 2024, is still refused
        // here. With tfm "net8.0-windows", the years [2026, 2027] fail on 2027.
        RefuseYearsThatDoNotRun(tfm, years);

        // Arguments are evaluated left to right, so with several bad fields the refusal names the
        // label first, then source_commit, the loader floor, the security floor and the files.
        return new PayloadManifest(
            PayloadLabel: ReadLabel(root),
            SourceCommit: ReadSourceCommit(root),
            Tfm: tfm,
            RevitYears: years,
            MinLoaderApiVersion: ReadMinLoaderApiVersion(root),
            SecurityFloor: ReadSecurityFloor(root),
            Files: ReadFiles(root));
    }

    /// <summary>
    /// The <c>tfm</c> the payload's own declaration names — required and checked against
    /// exactly <see cref="SupportedTfms"/>. Like every other manifest value, this is a fact the
    /// release commit carries and the suite then reasons about; it is the one field a merge
    /// checks against the <i>branch layout and git ancestry</i> rather than assuming: a change
    /// to which framework a payload's files were built for is never this merge's decision, and
    /// hiding it in an everyday payload's import would make it one. There is no on-disk TFM
    /// evidence to reconcile it against — <c>Agent.deps.json</c> names <c>net8.0</c> under
    /// either Revit year's framework (Proposal 0017 §3).
    /// </summary>
    private static string ReadTfm(JsonElement root)
    {
        var tfm = RequiredString(root, "tfm");
        // Array.IndexOf compares strings ordinally, so "NET8.0-windows" is refused.
        if (Array.IndexOf(SupportedTfms, tfm) < 0)
        {
            throw new FormatException($"tfm must be one of {string.Join(", ", SupportedTfms)}, got '{tfm}'.");
        }

        return tfm;
    }

    /// <summary>
    /// Refuses any listed Revit year whose framework in <see cref="TfmByRevitYear"/> is not the
    /// manifest's own <paramref name="tfm"/>, already validated. Cross-file agreement (one TFM
    /// per release) is enforced where the merge reads the payload's files, which this type has
    /// no view of.
    /// </summary>
    private static void RefuseYearsThatDoNotRun(string tfm, IReadOnlyList<int> revitYears)
    {
        foreach (var year in revitYears)
        {
            // When the lookup misses, framework stays null, which is why the message falls back to
            // its own wording.
            if (!TfmByRevitYear.TryGetValue(year, out var framework)
                || !string.Equals(framework, tfm, StringComparison.Ordinal))
            {
                throw new FormatException(
                    $"revit_years names {year}, which runs {framework ?? "no payload runtime yet"}, " +
                    $"but tfm is '{tfm}'.");
            }
        }
    }

    private static string ReadLabel(JsonElement root)
    {
        var label = RequiredString(root, "payload_label");
        // The limit counts Unicode scalar values, not UTF-16 units. A label of 200 characters
        // outside the Basic Multilingual Plane passes, even though its Length is 400.
        if (string.IsNullOrWhiteSpace(label) || label.EnumerateRunes().Count() > MaxLabelLength)
        {
            throw new FormatException(
                $"payload_label must be 1 to {MaxLabelLength} characters, got {label.Length}.");
        }

        return label;
    }

    private static string ReadSourceCommit(JsonElement root)
    {
        var commit = RequiredString(root, "source_commit");
        // The value is also the payloads folder name, so any other form would not bind the offer
        // to its files.
        if (!LowercaseHex.Is(commit, SourceCommitHexLength))
        {
            throw new FormatException(
                $"source_commit must be {SourceCommitHexLength} lowercase hex characters, got '{commit}'.");
        }

        return commit;
    }

    private static LoaderApiVersion ReadMinLoaderApiVersion(JsonElement root)
    {
        var text = RequiredString(root, "min_loader_contract");
        if (!LoaderApiVersion.TryParse(text, out var version))
        {
            throw new FormatException($"min_loader_contract must be MAJOR.MINOR, got '{text}'.");
        }

        return version;
    }

    private static long ReadSecurityFloor(JsonElement root)
    {
        // TryGetInt64 refuses fractions and values beyond the long range, so 1.5 or 1e30 fail
        // here.
        var floor = RequiredInteger(root, "security_floor");
        // Zero means the payload declares no floor.
        if (floor < 0L)
        {
            throw new FormatException($"security_floor must be 0 or greater, got {floor}.");
        }

        return floor;
    }

    private static IReadOnlyList<int> ReadRevitYears(JsonElement root)
    {
        var array = RequiredMember(root, "revit_years", string.Empty);
        if (array.ValueKind != JsonValueKind.Array)
        {
            throw new FormatException($"revit_years must be an array, got {array.ValueKind}.");
        }

        var years = new List<int>();
        foreach (var element in array.EnumerateArray())
        {
            // TryGetInt32 refuses a number that is not an integer or that overflows Int32 before
            // the year range is checked.
            if (element.ValueKind != JsonValueKind.Number
                || !element.TryGetInt32(out var year)
                || year < MinRevitYear
                || year > MaxRevitYear)
            {
                // years.Count is this element's index, because every earlier element was either
                // appended or stopped the parse.
                throw new FormatException(
                    $"revit_years[{years.Count}] must be a Revit year between {MinRevitYear} and {MaxRevitYear}, got {Describe(element)}.");
            }

            // A linear search is enough for a list bounded by the year range. A repeated year is
            // refused rather than merged.
            if (years.Contains(year))
            {
                throw new FormatException($"revit_years names {year} twice.");
            }

            years.Add(year);
        }

        // An empty array gets through the loop and is refused here.
        if (years.Count <= 0)
        {
            throw new FormatException("revit_years must name at least one Revit year.");
        }

        return years;
    }

    private static IReadOnlyList<PayloadFile> ReadFiles(JsonElement root)
    {
        var array = RequiredMember(root, "files", string.Empty);
        if (array.ValueKind != JsonValueKind.Array)
        {
            throw new FormatException($"files must be an array, got {array.ValueKind}.");
        }

        var files = new List<PayloadFile>();
        // Ignores case because the Windows folders these files land in do, so "Addin/A.cs" and
        // "addin/a.cs" would be the same file.
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Every ancestor directory a file named above so far is inside — what decides a
        // later file that the merge would create it as a *file* where that same directory has
        // to be one: the same write-time refusal a filesystem itself makes, raised here before
        // the merge builds anything it cannot complete.
        var seenDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var element in array.EnumerateArray())
        {
            // Any index other than the one being read would be a claim about bytes this
            // parse never saw.
            var where = $"files[{files.Count}].";

            if (element.ValueKind != JsonValueKind.Object)
            {
                throw new FormatException($"files[{files.Count}] must be a JSON object, got {element.ValueKind}.");
            }

            RefuseUnknownMembers(element, FileMembers, where);

            var file = new PayloadFile(
                Path: ReadFilePath(element, where),
                Sha256: ReadFileSha(element, where),
                Size: ReadFileSize(element, where));

            if (!seenPaths.Add(file.Path))
            {
                throw new FormatException($"files names '{file.Path}' twice.");
            }

            // A file may not sit where another entry needs a directory. "addin" followed by
            // "addin/x.cs" is caught through the ancestor check, and the reverse order through the
            // directory set. Both sets ignore case, so "Addin" against "addin/x.cs" is refused
            // too.
            RefuseFileDirectoryCollision(file.Path, seenPaths, seenDirectories);

            files.Add(file);
        }

        // An empty array is refused after the loop, so Files is never empty.
        if (files.Count <= 0)
        {
            throw new FormatException("files must name at least one file.");
        }

        return files;
    }

    private static string ReadFilePath(JsonElement file, string prefix)
    {
        var path = RequiredString(file, "path", prefix);
        // An empty or oversized path is a payload whose files cannot be reconstructed exactly;
        // refusing it here means the merge never writes a release commit naming one.
        if (path.Length == 0 || path.Length > MaxPathLength)
        {
            throw new FormatException(
                $"{prefix}path must be 1 to {MaxPathLength} characters, got {path.Length}.");
        }

        // Only a plain relative path of ASCII letters, digits, '-', '.', '_' and '/', whose
        // every segment Windows accepts as a file name, lands in a Revit folder.
        if (path[0] == '/' || path.Contains("..", StringComparison.Ordinal) || !IsPayloadRelative(path))
        {
            throw new FormatException(
                $"{prefix}path must stay inside the payload folder — forward slashes, no drive, " +
                $"no leading slash, no '..' — got '{path}'.");
        }

        return path;
    }

    private static void RefuseFileDirectoryCollision(string path, HashSet<string> files, HashSet<string> directories)
    {
        // An earlier file already used this exact path as one of its directories.
        if (directories.Contains(path))
        {
            throw new FormatException($"files path '{path}' is also a directory.");
        }

        // Walks every slash, so "a/b/c.cs" records the ancestors "a" and "a/b". An ancestor is
        // always a strict prefix, so it can never match the path being added, even though that
        // path is already in the set.
        for (int slash = path.IndexOf('/'); slash >= 0; slash = path.IndexOf('/', slash + 1))
        {
            var ancestor = path[..slash];
            if (files.Contains(ancestor))
            {
                throw new FormatException($"files path '{ancestor}' is also a directory.");
            }

            directories.Add(ancestor);
        }
    }

    private static string ReadFileSha(JsonElement file, string prefix)
    {
        var sha = RequiredString(file, "sha256", prefix);
        // 64 hex characters encode the 32 bytes of a SHA-256.
        if (!LowercaseHex.IsSha256(sha))
        {
            throw new FormatException(
                $"{prefix}sha256 must be {64} lowercase hex characters, got '{sha}'.");
        }

        return sha;
    }

    // The largest file a payload may list — 64 MiB. GitManifestBootstrapAddon's own read cap
    // is the enforcement; this refuses a manifest that could not be imported at all before
    // the merge writes it.
    public const long MaxFileBytes = 64L * 1024L * 1024L;

    private static long ReadFileSize(JsonElement file, string prefix)
    {
        var size = RequiredInteger(file, "size", prefix);
        // Zero is allowed, so an empty file can be listed. MaxFileBytes is 67,108,864 bytes.
        if (size < 0L || size > MaxFileBytes)
        {
            throw new FormatException($"{prefix}size must be 0 to {MaxFileBytes} bytes, got {size}.");
        }

        return size;
    }

    private static bool IsPayloadRelative(string path)
    {
        foreach (var character in path)
        {
            if (!char.IsAsciiLetterOrDigit(character)
                && character is not ('-' or '.' or '/' or '_'))
            {
                return false;
            }
        }

        // Split yields an empty segment for a leading, trailing or doubled slash, and
        // IsWindowsFileSegment refuses an empty one. That is how "a//b" and "a/" fail.
        return path.Split('/').All(IsWindowsFileSegment);
    }

    private static bool IsWindowsFileSegment(string segment)
    {
        // 255 is the longest single name NTFS accepts. A trailing dot is refused because Windows
        // strips it, which would change where the file lands. A trailing space never reaches here,
        // because the whitelist excludes spaces.
        if (segment.Length == 0 || segment.Length > 255 || segment.EndsWith('.'))
        {
            return false;
        }

        // The stem is the text before the first dot. Windows reserves device names whatever the
        // extension, so "nul.txt" and "con.cs" are refused in any case. A segment starting with a
        // dot has an empty stem and passes this test.
        var stem = segment.Split('.')[0].ToUpperInvariant();
        if (stem is "CON" or "PRN" or "AUX" or "NUL")
        {
            return false;
        }

        // Refuses COM1–COM9 and LPT1–LPT9. COM0, LPT0 and any other four-character stem pass.
        if (stem.Length == 4 && stem[3] is >= '1' and <= '9')
        {
            return !stem.StartsWith("COM", StringComparison.Ordinal)
                && !stem.StartsWith("LPT", StringComparison.Ordinal);
        }

        return true;
    }

    private static void RefuseUnknownMembers(JsonElement owner, string[] known, string prefix)
    {
        foreach (var property in owner.EnumerateObject())
        {
            // Names are matched case-sensitively, so "Schema" is refused as unknown.
            if (Array.IndexOf(known, property.Name) < 0)
            {
                throw new FormatException($"{prefix}{property.Name} is not part of the {SchemaId} contract.");
            }
        }
    }

    private static JsonElement RequiredMember(JsonElement owner, string field, string prefix)
    {
        if (!owner.TryGetProperty(field, out var value))
        {
            throw new FormatException($"{prefix}{field} is required.");
        }

        return value;
    }

    // Every field reader's one refusal, named the same everywhere — a manifest no writer's
    // schema check vouched for reaching a non-string where this expected one, and the
    // BCL's own exception for that names no position.
    private static string RequiredString(JsonElement owner, string field, string prefix = "")
    {
        var value = RequiredMember(owner, field, prefix);
        if (value.ValueKind != JsonValueKind.String)
        {
            // Describe quotes a number's raw text, so a refusal shows "42" rather than just
            // "Number".
            throw new FormatException($"{prefix}{field} must be a string, got {Describe(value)}.");
        }

        // Cannot be null, because ValueKind was checked to be String.
        return value.GetString()!;
    }

    private static long RequiredInteger(JsonElement owner, string field, string prefix = "")
    {
        var value = RequiredMember(owner, field, prefix);
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var number))
        {
            throw new FormatException($"{prefix}{field} must be a whole number, got {Describe(value)}.");
        }

        return number;
    }

    /// <summary>
    /// A read value's kind, with a number keeping the value it held so the refusal quotes it
    /// — <see cref="JsonValueKind.Number"/> names no value at all.
    /// </summary>
    private static string Describe(JsonElement value)
        => value.ValueKind == JsonValueKind.Number ? value.GetRawText() : value.ValueKind.ToString();
}
