namespace RevitAddin.Core;

/// <summary>
/// The finding for an element an apply pass lost track of — neither created,
/// updated, deleted, queued nor refused.
/// </summary>
public static class UnaccountedElementInapplicableIntent
{
    public static InapplicableIntent For(string name, string kind)
    {
        // Both values are shown in the finding's text, so an empty one throws.
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentException.ThrowIfNullOrEmpty(kind);

        // The field is always "create" and the severity always high, whatever the element's kind.
        return new InapplicableIntent(
            Element: name,
            Field: "create",
            Requested: $"apply {kind} '{name}' from the design",
            Actual: "unaccounted after an apply pass — it was not created, updated, deleted, queued or refused",
            Reason: "Lanlafen AI lost track of this element while sending the design to Revit. This is a bug in Lanlafen AI, not a problem with your design. There is most likely nothing to fix in the model. The element is tried again on the next pass and often lands then. If it does not, please report it — this message and the model are what we need.",
            Severity: "high");
    }
}
