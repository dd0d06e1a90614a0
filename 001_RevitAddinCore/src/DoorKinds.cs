using System.Text.RegularExpressions;

namespace RevitAddin.Core;

/// <summary>
/// The kinds a door opening can be under IFC: a door or a gate. A stated kind wins; otherwise the family and type name decide, on word tokens rather
/// than substrings, and anything not named a gate is a door.
/// </summary>
public static class DoorKinds
{
    public const string Door = "door";
    public const string Gate = "gate";

    public static bool IsKnown(string kind) => kind is Door or Gate;

    /// <summary>
    /// The kind an IFC predefined-type token names: GATE a gate, DOOR and TRAPDOOR a door. Anything unmapped is undecided.
    /// </summary>
    public static string? FromIfcToken(string? token) => token?.Trim().ToUpperInvariant() switch
    {
        "GATE" => Gate,
        "DOOR" or "TRAPDOOR" => Door,
        _ => null,
    };

    /// <summary>
    /// The kind the type and instance tokens state together: a gate when either states one, otherwise the type's kind, otherwise the instance's.
    /// </summary>
    public static string? FromIfcPredefinedType(string? typeToken, string? instanceToken)
    {
        var type = FromIfcToken(typeToken);
        var instance = FromIfcToken(instanceToken);
        // Gate wins over door whichever token states it. For example, type DOOR with instance GATE
        // gives gate.
        return type == Gate || instance == Gate ? Gate : type ?? instance;
    }

    /// <summary>
    /// The kind an opening exports as: the kind its tokens state, or door when they state none.
    /// </summary>
    public static string ExportedAs(string? typeToken, string? instanceToken)
        => FromIfcPredefinedType(typeToken, instanceToken) ?? Door;

    /// <summary>
    /// This splits on runs of anything but lowercase letters and digits, and between letters and
    /// digits. After lowercasing, "Yard-Gate2" gives yard, gate and 2.
    /// </summary>
    private static readonly Regex NameTokenRegex =
        new("[^a-z0-9]+|(?<=[a-z])(?=[0-9])|(?<=[0-9])(?=[a-z])", RegexOptions.CultureInvariant);

    /// <summary>A declared kind when one is stated and known, otherwise the family-and-type-name fallback.</summary>
    public static string Of(string? declaredKind, string? familyName, string? typeName)
        => IsKnown(declaredKind!) ? declaredKind! : NameSaysGate(familyName, typeName) ? Gate : Door;

    /// <summary>The stated kind, else the name fallback, for one door symbol.</summary>
    public static string Of(OpeningSymbolInfo symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        return Of(symbol.Kind, symbol.FamilyName, symbol.Name);
    }

    /// <summary>
    /// The kind a live door states: its type and instance tokens, else gate when its name says gate. Null when neither states a kind.
    /// </summary>
    public static string? StatedByLiveDoor(string? typeToken, string? instanceToken, string? familyName, string? typeName)
    {
        var kind = FromIfcPredefinedType(typeToken, instanceToken);
        // The name counts only when neither token states a kind. A token DOOR beats a name
        // containing gate.
        if (kind is null && NameSaysGate(familyName, typeName)) kind = Gate;
        return kind;
    }

    /// <summary>
    /// The kind a live door reads as: the kind its tokens state, with the door's family and type name standing in when they state none.
    /// </summary>
    public static string ReadByLiveDoor(string? typeToken, string? instanceToken, string? familyName, string? typeName)
        => FromIfcPredefinedType(typeToken, instanceToken) ?? Of(null, familyName, typeName);

    /// <summary>
    /// The instance token a door creation must write so the door reads and exports as the command's kind; null when it already does.
    /// </summary>
    public static string? InstanceTokenToWrite(string commandKind, string? typeToken, string? instanceToken, string? familyName, string? typeName)
        => ReadByLiveDoor(typeToken, instanceToken, familyName, typeName) == commandKind
            && ExportedAs(typeToken, instanceToken) == commandKind ? null : IfcToken(commandKind);

    /// <summary>
    /// A door name that states gate as its own word. A word that merely contains the letters, such as tailgate, is not a gate, so the rule never uses
    /// substring matching.
    /// </summary>
    public static bool NameSaysGate(string? familyName, string? typeName)
        => Array.IndexOf(NameTokens(familyName + " " + typeName), Gate) >= 0;

    /// <summary>
    /// The empty strings Split leaves around leading or trailing separators are dropped. An empty
    /// or null name gives no tokens.
    /// </summary>
    internal static string[] NameTokens(string? name)
        => NameTokenRegex.Split((name ?? string.Empty).ToLowerInvariant()).Where(token => token.Length > 0).ToArray();

    /// <summary>The IFC token for a known kind.</summary>
    public static string IfcToken(string kind) => kind == Gate ? "GATE" : "DOOR";

    /// <summary>
    /// Whether a requested gate is carried by the chosen type alone: no instance value stated, and the type's token states a gate.
    /// </summary>
    public static bool CarriesGateFromType(string requestedKind, string? typeToken, bool instanceHasValue)
        => requestedKind == Gate && !instanceHasValue && FromIfcPredefinedType(typeToken, null) == Gate;
}
