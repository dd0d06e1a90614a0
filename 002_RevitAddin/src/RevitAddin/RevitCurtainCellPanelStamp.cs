using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace RevitAddin;

// Marca cada porta com o tipo de painel que ela substitui, para que a
// intenção do projetista fique gravada no próprio elemento. O GUID do
// Schema é fixo em código e o acesso de leitura e escrita é AccessLevel
// Public.
internal static class RevitCurtainCellPanelStamp
{
    /// <summary>
    /// Read and Erase find stored records only by this GUID, so changing it leaves existing stamps
    /// unreachable.
    /// </summary>
    internal static readonly Guid SchemaGuid = new("B5E0C3A7-6D21-4F8E-9A43-1C7D2E9F0B56");
    private const string SchemaName = "FennoRaCurtainCellPanel";
    private const string VersionField = "SchemaVersion";
    private const string PanelTypeUidField = "PanelTypeUniqueId";
    private const string PinnedField = "WasPinned";
    private const string MarkField = "Mark";
    private const int CurrentVersion = 1;

    // Captura, antes de substituir, qual o tipo do painel que estava na
    // porta, se estava travado e a sua marca.
    public static HeldPanel Of(FamilyInstance panel) =>
        new(
            panel.Document.GetElement(panel.GetTypeId())?.UniqueId ?? string.Empty,
            panel.Pinned,
            panel.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? string.Empty);

    public static void Mark(FamilyInstance door, HeldPanel held)
    {
        var schema = GetOrCreateSchema();
        var entity = new Entity(schema);
        // The version is stored so records can be told apart if the fields change.
        entity.Set(VersionField, CurrentVersion);
        entity.Set(PanelTypeUidField, held.PanelTypeUniqueId);
        entity.Set(PinnedField, held.WasPinned);
        entity.Set(MarkField, held.Mark);
        // This replaces any earlier stamp on the door, so the record always reflects the last
        // panel held.
        door.SetEntity(entity);
    }

    public static HeldPanel? Read(FamilyInstance door)
    {
        // Reading never registers the schema; without one, no door can carry a stamp.
        var schema = Schema.Lookup(SchemaGuid);
        if (schema == null)
        {
            return null;
        }
        var entity = door.GetEntity(schema);
        // An absent stamp comes back invalid rather than null, so both cases mean no record.
        if (entity == null || !entity.IsValid())
        {
            return null;
        }
        return new HeldPanel(
            entity.Get<string>(PanelTypeUidField),
            entity.Get<bool>(PinnedField),
            entity.Get<string>(MarkField));
    }

    public static void Erase(Element element)
    {
        var schema = Schema.Lookup(SchemaGuid);
        if (schema == null)
        {
            return;
        }
        element.DeleteEntity(schema);
    }

    private static Schema GetOrCreateSchema()
    {
        // Reuse the registered schema so every stamp shares one field layout.
        var existing = Schema.Lookup(SchemaGuid);
        if (existing != null)
        {
            return existing;
        }
        var builder = new SchemaBuilder(SchemaGuid);
        builder.SetSchemaName(SchemaName);
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.SetVendorId("FennoRa");
        builder.AddSimpleField(VersionField, typeof(int));
        builder.AddSimpleField(PanelTypeUidField, typeof(string));
        builder.AddSimpleField(PinnedField, typeof(bool));
        builder.AddSimpleField(MarkField, typeof(string));
        return builder.Finish();
    }

    /// <summary>
    /// An empty string means the panel had no type or no mark.
    /// </summary>
    internal sealed record HeldPanel(string PanelTypeUniqueId, bool WasPinned, string Mark);
}
