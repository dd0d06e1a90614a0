namespace RevitAddin.Core;

/// <summary>
/// Whether a native Revit value reverses into its IFC field the way the exporter wrote it, AND how the value
/// is put back down the way the exporter read it. One definition carries both, so a round trip cannot differ
/// by being checked from the other side: <c>Value</c> is the field's check — left null, it does not hold —
/// and <c>Refusal</c> is the same question asked of a value the stated world expects (null when it reverses).
/// </summary>
public sealed record ReverseSlot(object Value, string Refusal);
