using System.Diagnostics;
using System.Globalization;
using System.Reflection;

using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

// The two-level scrubber: a raw log event becomes the Detailed entry —
// property texts clipped, the exception shown by type and its topmost
// frames — and the Scrubbed entry, whose property values are replaced:
// strings collapsed to their length, other objects rendered as their type
// plus a length. Both are built at capture time.

/// <summary>
/// Produces one event's ring entry: the Detailed projection and the
/// value-free Scrubbed one.
/// </summary>
public static class FeedbackLogScrubber
{
    /// <summary>The template cap (clipped).</summary>
    internal const int MaxTemplateChars = 1024;

    /// <summary>The logger-context cap.</summary>
    internal const int MaxSourceChars = 256;

    /// <summary>The exception-type cap.</summary>
    internal const int MaxExceptionTypeChars = 256;

    /// <summary>The property-count cap (the first N in order).</summary>
    internal const int MaxProperties = 32;

    /// <summary>The exception-frame cap (the topmost N).</summary>
    internal const int MaxFrames = 32;

    /// <summary>One frame's cap (clipped).</summary>
    internal const int MaxFrameChars = 256;

    /// <summary>One property value's detailed cap (clipped).</summary>
    internal const int MaxValueChars = 512;

    /// <summary>The JSON member-name slack per entry (size accounting only).</summary>
    private const int EntryOverheadChars = 64;

    /// <summary>
    /// The property naming the emitting logger, dropped from
    /// <see cref="FeedbackLogEntry.Properties"/>.
    /// </summary>
    public const string SourceContextProperty = "SourceContext";

    /// <summary>
    /// Builds the event's ring entry — the eager capture: the Scrubbed
    /// projection is derived here, alongside the Detailed one.
    /// </summary>
    /// <param name="at">The event's timestamp.</param>
    /// <param name="level">The event's level, e.g. <c>"Error"</c>.</param>
    /// <param name="source">The logger context, when one is attached.</param>
    /// <param name="template">The raw message template.</param>
    /// <param name="properties">The event's properties, in order.</param>
    /// <param name="exception">The event's exception, or <c>null</c>.</param>
    public static FeedbackLogEvent Capture(
        DateTimeOffset at,
        string level,
        string? source,
        string template,
        System.Collections.Generic.IEnumerable<FeedbackLogProperty> properties,
        Exception? exception)
    {
        System.ArgumentNullException.ThrowIfNull(level);
        System.ArgumentNullException.ThrowIfNull(template);
        System.ArgumentNullException.ThrowIfNull(properties);

        var detailedProperties = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
        var scrubbedProperties = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
        foreach (var property in properties)
        {
            // The cap counts kept properties, checked before the SourceContext skip, so
            // SourceContext never uses a slot. A repeated name overwrites the earlier value
            // without adding to the count.
            if (scrubbedProperties.Count == MaxProperties)
            {
                break;
            }

            // The logger is already carried in Source, so keeping it here would repeat it.
            if (property.Name == SourceContextProperty)
            {
                continue;
            }

            // Detailed keeps the emit-time text, clipped with a trailing "…" to exactly 512
            // characters: a 600-character text becomes 511 characters plus the marker. Scrubbed
            // works from the raw value instead.
            detailedProperties[property.Name] = Clip(property.Text, MaxValueChars);
            scrubbedProperties[property.Name] = ScrubValue(property.Value);
        }

        // The scrubbed entry is built first and the detailed one derived from it. Both share the
        // same clipped time, source, template and exception, and differ only in Properties.
        var scrubbed = new FeedbackLogEntry
        {
            At = at.ToString("O", CultureInfo.InvariantCulture),
            Level = level,
            Source = source is null ? null : Clip(source, MaxSourceChars),
            Template = Clip(template, MaxTemplateChars),
            Properties = scrubbedProperties,
            ExceptionType =
                exception is null ? null : Clip(exception.GetType().FullName ?? exception.GetType().Name, MaxExceptionTypeChars),
            ExceptionFrames = exception is null ? null : Frames(exception),
        };
        var detailed = scrubbed with { Properties = detailedProperties };

        return new FeedbackLogEvent(detailed, scrubbed);
    }

    /// <summary>
    /// The Scrubbed form of one property value: booleans and numbers keep
    /// their text; enumerations their enum name; strings and collections
    /// their length; everything else its CLR type name and a length —
    /// strings never content.
    /// </summary>
    public static string ScrubValue(object? value)
    {
        // Numbers are formatted with the invariant culture, so 1.5 is always "1.5" whatever the
        // machine's locale. Strings and collections show only a length or count, never content.
        var text = value switch
        {
            null => "null",
            bool boolean => boolean ? "true" : "false",
            Enum enumeration => enumeration.ToString(),
            sbyte or byte or short or ushort or int or uint or long or ulong or nint or nuint or float or double or decimal or Half or Int128 or UInt128 =>
                ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture),
            string asString => "<string:" + asString.Length + ">",
            System.Collections.ICollection asCollection => "<collection:" + asCollection.Count + ">",
            _ => "<" + value.GetType().Name + ":" + LengthOf(value) + ">",
        };

        return text;
    }

    /// <summary>
    /// Upper-bound size accounting for one entry (JSON name slack included).
    /// </summary>
    public static int SizeOf(FeedbackLogEntry entry)
    {
        System.ArgumentNullException.ThrowIfNull(entry);

        // The 64-character slack covers JSON member names. Level and At are counted unclipped, so
        // the result stays an upper bound.
        var size = EntryOverheadChars + entry.At.Length + entry.Level.Length + entry.Template.Length + (entry.Source?.Length ?? 0)
            + (entry.ExceptionType?.Length ?? 0);

        foreach (var (name, value) in entry.Properties ?? new System.Collections.Generic.Dictionary<string, string>())
        {
            size += name.Length + value.Length;
        }

        foreach (var frame in entry.ExceptionFrames ?? [])
        {
            size += frame.Length;
        }

        return size;
    }

    /// <summary>
    /// The topmost <see cref="MaxFrames"/> frames, each clipped — declaring
    /// type and method name only.
    /// </summary>
    private static System.Collections.Generic.List<string> Frames(Exception exception)
    {
        var frames = new System.Collections.Generic.List<string>();
        // Without file info, no file paths or line numbers enter the entry.
        var trace = new StackTrace(exception, fNeedFileInfo: false);
        foreach (var frame in trace.GetFrames())
        {
            if (frames.Count == MaxFrames)
            {
                break;
            }

            var method = frame.GetMethod();
            // A frame with no method is skipped without using one of the 32 frame slots.
            if (method is null)
            {
                continue;
            }

            var declaring = method.DeclaringType?.FullName ?? "?";
            frames.Add(Clip(declaring + "." + method.Name, MaxFrameChars));
        }

        return frames;
    }

    /// <summary>A value's string length for the Scrubbed count form, fault-safe.</summary>
    private static string LengthOf(object value)
    {
        try
        {
            var length = value.ToString()?.Length ?? 0;
            return length.ToString(CultureInfo.InvariantCulture);
        }
        catch (Exception fault)
        {
            // A throwing ToString is reported by its exception type, so one bad value cannot fail
            // the whole capture.
            return "unreadable " + fault.GetType().Name;
        }
    }

    /// <summary>Clips with a truncation marker.</summary>
    private static string Clip(string text, int max) =>
        text.Length <= max ? text : string.Concat(text.AsSpan(0, max - 1), "…");
}
