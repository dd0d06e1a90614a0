using System.Diagnostics.CodeAnalysis;

namespace RevitAddin.Update;

/// <summary>
/// The exact grammar for every lowercase fixed-width hexadecimal string this client
/// consumes from the network: exactly the given length, only <c>0-9</c> and <c>a-f</c>.
/// </summary>
internal static class LowercaseHex
{
    /// <summary>The length of a lowercase SHA-256.</summary>
    internal const int Sha256Length = 64;

    internal static bool IsSha256([NotNullWhen(true)] string? value) => Is(value, Sha256Length);

    internal static bool Is([NotNullWhen(true)] string? value, int length)
    {
        // A null value or one of the wrong length fails before any character is read.
        if (value is null || value.Length != length)
        {
            return false;
        }

        foreach (var ch in value)
        {
            // Uppercase A-F and non-ASCII digits are rejected, so a SHA-256 must be exactly 64
            // characters from 0-9 and a-f.
            if (!char.IsAsciiDigit(ch) && ch is not (>= 'a' and <= 'f'))
            {
                return false;
            }
        }

        return true;
    }
}
