namespace RevitAddin.Core;

/// <summary>
/// A platform that follows its host terrain rather than carrying its own type —
/// the one case where a stated type and the built result differ.
/// </summary>
public static class ToposolidSubDivision
{
    public const string TypeField = "family_type";

    /// <summary>
    /// The finding for a sub-division whose type Revit refused to assign: the
    /// platform is built and wears its host's type, and the host's message is
    /// carried verbatim.
    /// </summary>
    public static InapplicableIntent TypeNotAssigned(CreateToposolidCommand command, string hostMessage)
    {
        ArgumentNullException.ThrowIfNull(command);

        // Severity is low because the platform was built and only its build-up differs.
        return new InapplicableIntent(
            Element: command.SourceName,
            Field: TypeField,
            Requested: Requested(command),
            Actual: "not assigned — the platform still built, at the right footprint and on the right host, wearing the host terrain's build-up instead",
            Reason: $"this Revit gives a toposolid sub-division no assignable type of its own, and said so: \"{hostMessage}\". The platform is correct in every other respect; only its build-up is the host's rather than the one stated here. The IFC export carries the authored build-up either way",
            Severity: "low");
    }

    private static string Requested(CreateToposolidCommand command)
    {
        // Invariant culture with up to three decimals, so 0.3 reads "0.3", 2.0 reads "2", and
        // 1.23456 reads "1.235" whatever the machine's locale.
        var thickness = command.ThicknessMeters.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        // With no layers the layer clause is left out, and one layer is singular.
        return command.Layers.Count == 0
            ? $"a {thickness} m ground build-up"
            : $"a {thickness} m ground build-up of {(command.Layers.Count == 1 ? "1 layer" : $"{command.Layers.Count} layers")}";
    }
}
