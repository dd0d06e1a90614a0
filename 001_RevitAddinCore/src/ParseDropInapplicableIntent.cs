namespace RevitAddin.Core;

/// <summary>
/// The findings for a design entity the forward pass could not read, and so holds out instead of
/// dropping in silence: an element whose data did not parse, a level with nothing to build on, a
/// constraint relation or a model-group receipt the plan could not take. Each names the entity,
/// says that nothing of it was written, and carries the reader's own reason.
/// </summary>
public static class ParseDropInapplicableIntent
{
    /// <summary>The field every parse-drop finding reports under.</summary>
    public const string Field = "parse";

    /// <summary>An element entity whose data did not read. A bound element is kept as it is in
    /// Revit; an unbound one is not created.</summary>
    public static InapplicableIntent For(string name, string type, bool bound, string? readError) => new(
        name, Field,
        $"{type} '{name}'",
        bound
            ? "kept unchanged in Revit: the design's entity could not be read"
            : "not created: the design's entity could not be read",
        Because(readError, "the entity's data does not read as a " + type),
        InapplicableIntent.SeverityHigh);

    /// <summary>A level that states nothing to build on.</summary>
    public static InapplicableIntent ForLevel(string name, string readError) => new(
        name, Field,
        $"Level '{name}'",
        "not provisioned: nothing hosted on it is placed until it reads",
        Because(readError, "the level states no elevation"),
        InapplicableIntent.SeverityHigh);

    /// <summary>A constraint relation the plan could not govern.</summary>
    public static InapplicableIntent ForRelation(HeldOutEntity entity) => ForEntity(entity,
        "not applied: the constraint relation could not be read", "the relation does not read");

    /// <summary>A model-group receipt the plan could not read.</summary>
    public static InapplicableIntent ForReceipt(HeldOutEntity entity) => ForEntity(entity,
        "not applied: the model-group receipt could not be read, so no group stamp is cleared", "the receipt does not read");

    private static InapplicableIntent ForEntity(HeldOutEntity entity, string effect, string fallback)
    {
        ArgumentNullException.ThrowIfNull(entity);
        return new(entity.Name, Field,
            $"{entity.Type} '{entity.Name}' (entity {entity.Position})",
            effect,
            Because(entity.Reason, fallback),
            InapplicableIntent.SeverityHigh);
    }

    private static string Because(string? readError, string fallback) =>
        "the forward pass holds it out rather than guess: " + (string.IsNullOrWhiteSpace(readError) ? fallback : readError) +
        "; correct the design's entity and re-sync";
}
