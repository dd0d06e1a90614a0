namespace RevitAddin;

/// <summary>
/// The parameter that marks a floor sketch's bookkeeping line: a model line Revit keeps on the
/// sketch beside its boundary, carrying this shared parameter.
/// </summary>
internal static class VersionSchemaId
{
    /// <summary>The shared parameter's GUID, read through <c>get_Parameter(Guid)</c>.</summary>
    internal static readonly Guid Parameter = new("5B1F3C2E-9A47-4D86-B0E1-7C4A2D9F6E38");
}
