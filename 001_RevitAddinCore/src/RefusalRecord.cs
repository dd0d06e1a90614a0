using System.Security.Cryptography;
using System.Text;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>The record of a refused command: its refusal fingerprint, the host it named, and whether the one further wake for that state has been spent.</summary>
public sealed record RefusedSituation(string Fingerprint, string HostName, bool SettleWakeSpent);

/// <summary>The refusal fingerprint rule: a digest over SHA-256 of the refused command's rendering, a separator, and its host's rendering, taken from the model's entities by name.</summary>
public static class RefusalFingerprint
{
    /// <summary>The probe separator, never legal inside a name or a rendering.</summary>
    private const char PartSeparator = '\u001E';

    /// <summary>The refusal fingerprint of a refused command over a model snapshot: its own part, then its host's part.</summary>
    public static string Compute(ModelSnapshot snapshot, string name, string? hostName)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return Compute(IndexByName(snapshot), name, hostName);
    }

    /// <summary>As <see cref="Compute(ModelSnapshot,string,string?)"/> over an index already built.</summary>
    public static string Compute(IReadOnlyDictionary<string, WireEntity> byName, string name, string? hostName)
    {
        ArgumentNullException.ThrowIfNull(byName);
        ArgumentNullException.ThrowIfNull(name);
        var loadPart = CommandPart(byName, name);
        // An absent host and a host name that is not in the index both add an empty part, so they
        // give the same fingerprint.
        var hostPart = hostName is null ? string.Empty : CommandPart(byName, hostName);

        // The separator marks where the command's part ends, so text moved between the two parts
        // still changes the bytes that are hashed.
        var whole = Encoding.UTF8.GetBytes(loadPart + PartSeparator + hostPart);
        // Only the first 16 of SHA-256's 32 bytes are kept, which gives 32 uppercase hex
        // characters.
        return Convert.ToHexString(SHA256.HashData(whole), 0, 16);
    }

    /// <summary>The snapshot's entities by their name, ordinal; the first entity of a name wins and entities without a name are skipped.</summary>
    public static IReadOnlyDictionary<string, WireEntity> IndexByName(ModelSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var byName = new Dictionary<string, WireEntity>(StringComparer.Ordinal);
        foreach (var entity in snapshot.Entities)
        {
            // An empty name is never one a command addresses.
            if (!string.IsNullOrEmpty(entity.Name))
            {
                // TryAdd keeps the first entity of a name; later duplicates are dropped without an
                // error.
                byName.TryAdd(entity.Name, entity);
            }
        }

        return byName;
    }

    /// <summary>One member's contribution: its command fingerprint when its payload parses as a command, with a create_family's library placement bounds appended in invariant round-trip form; else its stored payload verbatim; else empty when the member is absent.</summary>
    private static string CommandPart(IReadOnlyDictionary<string, WireEntity> byName, string name)
    {
        if (!byName.TryGetValue(name, out var entity))
        {
            return string.Empty;
        }

        var command = ForwardTranslator.TryParse(entity);
        if (command is null)
        {
            // The raw JSON text is used as it stands, so a payload that differs only in whitespace
            // gives a different fingerprint.
            return entity.Data.GetRawText();
        }

        var rendering = CommandFingerprint.Compute(command);
        // The invariant culture and round-trip format make each double print the same way on any
        // machine, and two different bounds never print alike.
        return command is CreateFamilyCommand { LibraryPlacementBounds: { } bounds }
            ? rendering + FormattableString.Invariant($"|{bounds.MinX:R},{bounds.MinY:R},{bounds.MaxX:R},{bounds.MaxY:R}")
            : rendering;
    }
}
