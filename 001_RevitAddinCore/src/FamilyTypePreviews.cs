/*
 * Parses preview requests from the widget and answers them from a cache. On a miss it takes a PNG
 * from a library family file, or for project rows from a render callback that the host supplies.
 * TryParse turns the payload into a key and an identity, and Handle uses the identity as the cache
 * key. Library rows go to a background task that a one-slot semaphore serialises. Project rows go
 * out as a ProjectPreviewJob and come back through CompleteProject or FailProject. Every reply
 * passes through Post as ResultJson, so each request with a usable key gets back an image or a
 * null image.
 */
using System.Text.Json;

namespace RevitAddin.Core;

public sealed record FamilyTypePreviewIdentity(
    string Source,
    string Category,
    string Family,
    string TypeName,
    string Library)
{
    public bool IsLibrary => Source == FamilyTypePreviewRequest.LibrarySource;
}

public static class FamilyTypePreviewRequest
{
    public const string Kind = "family_type_preview_request";
    public const string ResultType = "family_type_preview";
    public const int KeyMaxLength = 512;
    public const string ProjectSource = "project";
    public const string LibrarySource = "library";

    /// <summary>
    /// Sets key only after the key passes its check. A false return with a null key means there is
    /// nothing to reply to, while a false return with a key lets the caller answer with an empty
    /// image.
    /// </summary>
    public static bool TryParse(JsonElement payload, out string? key, out FamilyTypePreviewIdentity? identity,
        out string? error)
    {
        key = null;
        identity = null;
        if (payload.ValueKind != JsonValueKind.Object)
        {
            error = $"{Kind} requires an object payload";
            return false;
        }

        var requestKey = StringOf(payload, "key");
        // A missing, non-string or empty key fails here before any other field is read, and so
        // does a key of 513 characters.
        if (string.IsNullOrEmpty(requestKey) || requestKey.Length > KeyMaxLength)
        {
            error = $"{Kind} requires a 'key' of 1 to {KeyMaxLength} characters";
            return false;
        }

        key = requestKey;
        var source = StringOf(payload, "source");
        var category = StringOf(payload, "category") ?? "";
        var family = StringOf(payload, "family") ?? "";
        var typeName = StringOf(payload, "type_name") ?? "";
        var library = StringOf(payload, LibrarySource) ?? "";
        // Arms are tried in order, and a null or unknown source reaches only the last arm. For
        // "project" or "library", an empty category or family is reported first, and then a
        // library row also needs a library name. For example, source "library", category "Doors",
        // family "D1" and no library gives the library error.
        error = (source, category.Length, family.Length, library.Length) switch
        {
            ("project" or "library", 0, _, _) or ("project" or "library", _, 0, _) =>
                $"{Kind} requires a 'category' and a 'family'",
            (LibrarySource, _, _, 0) => $"{Kind} for a library row requires its 'library'",
            ("project" or LibrarySource, _, _, _) => null,
            _ => $"{Kind} 'source' must be 'project' or 'library'",
        };
        if (error is not null)
        {
            return false;
        }

        // Library identities drop the type name and project identities drop the library, so a
        // field the other source ignores cannot split one row into separate cache entries.
        identity = source == LibrarySource
            ? new FamilyTypePreviewIdentity(source!, category, family, "", library)
            : new FamilyTypePreviewIdentity(source!, category, family, typeName, "");
        return true;
    }

    public static string ResultJson(string key, byte[]? png)
    {
        ArgumentNullException.ThrowIfNull(key);
        // With key "k" and no image this serialises to
        // {"type":"family_type_preview","key":"k","image":null}; a byte array instead becomes a
        // base64 PNG data URL.
        return JsonSerializer.Serialize(new
        {
            type = ResultType,
            key,
            image = png is null ? null : "data:image/png;base64," + Convert.ToBase64String(png),
        });
    }

    private static string? StringOf(JsonElement payload, string name)
    {
        // An absent property and a non-string value both read as null, which the callers turn into
        // "" or a rejection.
        if (!payload.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return value.GetString();
    }
}

public sealed record ProjectPreviewJob(string Key, FamilyTypePreviewIdentity Identity, long Generation);

public sealed class FamilyTypePreviews
{
    private readonly Func<LibraryFamilyIndex?> _libraries;
    private readonly Func<string, byte[]> _readPreviewStream;
    private readonly Action<string> _warn;
    /// <summary>
    /// One slot, so at most one library preview read runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _libraryReads = new(1, 1);

    public FamilyTypePreviews(
        Func<LibraryFamilyIndex?> libraries,
        Func<string, byte[]> readPreviewStream,
        Action<string> warn)
    {
        _libraries = libraries ?? throw new ArgumentNullException(nameof(libraries));
        _readPreviewStream = readPreviewStream ?? throw new ArgumentNullException(nameof(readPreviewStream));
        _warn = warn ?? throw new ArgumentNullException(nameof(warn));
    }

    public FamilyTypePreviewCache Cache { get; } = new(FamilyTypePreviewCache.DefaultCapacity);
    public Action<string>? PostToWidget { get; set; }
    public Action<ProjectPreviewJob>? RenderOnApiContext { get; set; }

    public Task Handle(JsonElement payload)
    {
        if (!FamilyTypePreviewRequest.TryParse(payload, out var key, out var identity, out var error))
        {
            // A parse failure is answered only when a key survived; without one a reply could not
            // be matched, so it is only warned about.
            if (key is null)
            {
                _warn($"{FamilyTypePreviewRequest.Kind} dropped, there is no key to answer: " + error);
            }
            else
            {
                _warn($"{FamilyTypePreviewRequest.Kind} refused: " + error);
                Post(key, null);
            }
            return Task.CompletedTask;
        }

        if (Cache.TryGet(identity!, out var cachedPng))
        {
            Post(key!, cachedPng);
            return Task.CompletedTask;
        }
        // Captured before any asynchronous work and handed to Cache.Set with the result, so a
        // stored entry carries the generation that was current when the request arrived.
        var generation = Cache.Generation;

        if (identity!.IsLibrary)
        {
            // Library reads run on the thread pool, and the returned task completes only after the
            // reply is posted.
            return Task.Run(() => AnswerFromLibrary(key!, identity, generation));
        }
        // Project rows: rendering needs the Revit API context, which is
        // only reachable when a RenderOnApiContext seam is wired; absent
        // the seam or a type name, the row is answered without an image
        // and the widget keeps its placeholder.
        if (identity.TypeName.Length == 0 || RenderOnApiContext is null)
        {
            Post(key!, null);
            return Task.CompletedTask;
        }
        RenderOnApiContext(new ProjectPreviewJob(key!, identity, generation));
        return Task.CompletedTask;
    }

    public void CompleteProject(ProjectPreviewJob job, bool typeFound, byte[]? png)
    {
        ArgumentNullException.ThrowIfNull(job);
        // Only a found type is cached, even one that has no image; a missing type is answered but
        // not stored.
        if (typeFound)
        {
            Cache.Set(job.Identity, png, job.Generation);
        }
        Post(job.Key, png);
    }

    public void FailProject(ProjectPreviewJob job, Exception failure)
    {
        ArgumentNullException.ThrowIfNull(job);
        _warn($"the preview of {job.Identity.Family} : {job.Identity.TypeName} could not be made: {failure.Message}");
        Post(job.Key, null);
    }

    private async Task AnswerFromLibrary(string key, FamilyTypePreviewIdentity identity, long generation)
    {
        byte[]? png = null;
        try
        {
            // Waiting here, then rechecking the cache in ReadLibraryPreview, lets a request queued
            // behind a read of the same row reuse that stored result instead of opening the file
            // again.
            await _libraryReads.WaitAsync().ConfigureAwait(false);
            try
            {
                png = ReadLibraryPreview(identity, generation);
            }
            finally
            {
                _libraryReads.Release();
            }
        }
        catch (Exception ex)
        {
            // A failure in the index lookup, the stream reader or the PNG extraction is only
            // warned about; the widget still gets a reply with no image.
            _warn($"the preview of library family {identity.Family} could not be read: {ex.Message}");
        }
        Post(key, png);
    }

    private byte[]? ReadLibraryPreview(FamilyTypePreviewIdentity identity, long generation)
    {
        if (Cache.TryGet(identity, out var cached))
        {
            return cached;
        }
        var index = _libraries();
        // A family must match by name, by category and by the library name of its root. A missing
        // index or no match leaves png null, and that null is cached like an image.
        var family = index?.Find(identity.Family,
            candidate => candidate.Category == identity.Category &&
                         index.LibraryName(candidate.Root) == identity.Library);
        var stream = family is null ? null : _readPreviewStream(family.Path);
        var png = stream is null ? null : RevitPreviewPng.Extract(stream);
        Cache.Set(identity, png, generation);
        return png;
    }

    /// <summary>
    /// Replies are dropped silently when no PostToWidget is wired.
    /// </summary>
    private void Post(string key, byte[]? png) => PostToWidget?.Invoke(FamilyTypePreviewRequest.ResultJson(key, png));
}
