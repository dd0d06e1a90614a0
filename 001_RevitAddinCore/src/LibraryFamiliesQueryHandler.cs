/*
 * Answers host queries whose host_kind is library_families. It reports not ready while there is no
 * index builder or while the build has not finished. Otherwise it builds a response from the
 * builder's current index, filtered by the requested categories and capped by a maximum entry
 * count read from params.
 */
using System.Text.Json;

namespace RevitAddin.Core;

/// <summary>
/// Answers <c>host_kind=library_families</c> from the resident index.
/// While the index build is running it answers <c>not_ready</c>.
/// </summary>
public sealed class LibraryFamiliesQueryHandler : IHostQueryHandler
{
    public const string HostKind = "library_families";

    private readonly LibraryIndexBuilder? _builder;

    public LibraryFamiliesQueryHandler(LibraryIndexBuilder? builder)
    {
        _builder = builder;
    }

    public string Kind => "host_query";

    public bool CanHandle(JsonElement payload)
    {
        return payload.ValueKind == JsonValueKind.Object
            && payload.TryGetProperty("host_kind", out var prop)
            && prop.ValueKind == JsonValueKind.String
            && prop.GetString() == HostKind;
    }

    public object Handle(JsonElement payload)
    {
        if (_builder is null)
        {
            // A null builder marks the feature as disabled, which the response tells apart from a
            // build that is still running.
            return LibraryFamiliesResponse.NotReady(disabled: true);
        }
        if (!_builder.Ready.IsCompleted)
        {
            return LibraryFamiliesResponse.NotReady(disabled: false);
        }
        // When params is missing, the default element's kind is not Object, so both readers below
        // fall back to their defaults.
        payload.TryGetProperty("params", out var parameters);
        return LibraryFamiliesResponse.Build(
            _builder.Current,
            Categories(parameters),
            MaxEntries(parameters));
    }

    private static HashSet<string> Categories(JsonElement parameters)
    {
        // An ordinal set, so duplicate names collapse and names that differ only in case stay
        // distinct; entries that are not strings, or are empty, are skipped.
        HashSet<string> categories = new(StringComparer.Ordinal);
        if (parameters.ValueKind == JsonValueKind.Object
            && parameters.TryGetProperty("categories", out var categoriesProp)
            && categoriesProp.ValueKind == JsonValueKind.Array)
        {
            foreach (var element in categoriesProp.EnumerateArray())
            {
                if (element.ValueKind == JsonValueKind.String
                    && element.GetString() is { Length: > 0 } category)
                {
                    categories.Add(category);
                }
            }
        }
        return categories;
    }

    private static int MaxEntries(JsonElement parameters)
    {
        // Only a positive whole number that fits in an int is used; 0, -5, 2.5 or a value beyond
        // int range all give DefaultMaxEntries.
        if (parameters.ValueKind == JsonValueKind.Object
            && parameters.TryGetProperty("max_entries", out var maxProp)
            && maxProp.ValueKind == JsonValueKind.Number
            && maxProp.TryGetInt32(out var max)
            && max > 0)
        {
            return max;
        }
        return LibraryFamiliesResponse.DefaultMaxEntries;
    }
}
