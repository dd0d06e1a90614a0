using System;

namespace RevitAddin.Core;

/// <summary>
/// How a reverse-adopted drawn element is named.
///
/// A level keeps its base name. Every other element is exported under its base
/// name qualified with its element id, so a clone that keeps its source's name
/// does not collide with the source.
/// </summary>
public static class ReverseAddNaming
{
    /// <summary>The kind token for a level.</summary>
    public const string LevelKind = "Level";

    /// <summary>The name an element of `kind` is exported under.</summary>
    /// <remarks>A level's name is never id-qualified; id qualification applies
    /// to non-level elements only.</remarks>
    public static string NameFor(string kind, string baseName, long elementId) =>
        kind == LevelKind ? baseName : StableName(baseName, elementId);

    /// <summary>The export-name form: `"{base} [{elementId}]"`. A blank base
    /// becomes "Element"; a base that already ends in the suffix is kept.</summary>
    public static string StableName(string baseName, long elementId)
    {
        var suffix = $" [{elementId}]";
        // Null, empty and whitespace-only bases all become "Element".
        var @base = string.IsNullOrWhiteSpace(baseName) ? "Element" : baseName;
        // "Wall" with 42 gives "Wall [42]", and "Wall [42]" stays unchanged. "Wall [41]" with 42
        // gives "Wall [41] [42]".
        return @base.EndsWith(suffix, StringComparison.Ordinal) ? @base : @base + suffix;
    }
}
