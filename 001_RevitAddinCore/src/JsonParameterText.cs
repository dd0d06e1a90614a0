using System;

namespace RevitAddin.Core;

/// <summary>
/// Revit parameters cannot hold nested structured values, so their JSON representation is
/// stored as text behind one explicit prefix.
/// </summary>
public static class JsonParameterText
{
    public const string Prefix = "json:";

    public static string Encode(string json) => Prefix + json;

    /// <summary>
    /// The prefix match is ordinal and case-sensitive. Only one prefix is stripped, so
    /// Decode(Encode(x)) returns x even when x itself starts with "json:".
    /// </summary>
    public static string Decode(string text) =>
        text.StartsWith(Prefix, StringComparison.Ordinal)
            ? text[Prefix.Length..]
            : throw new FormatException("JSON parameter text must use the json: encoding.");
}
