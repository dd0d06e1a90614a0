namespace RevitAddin.Core;

/// <summary>A count with its noun, singular for one and plural otherwise.</summary>
internal static class CountPhrase
{
    /// <summary>"1 noun", or the count with <paramref name="plural"/> (the noun plus "s" when none is given).</summary>
    internal static string Of(int count, string noun, string? plural = null) =>
        count == 1 ? "1 " + noun : $"{count} {plural ?? noun + "s"}";
}
