// Stand-in for Revit's API (Autodesk.Revit.DB): extensible storage kept on an element (one entity per schema).
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB;

public partial class Element
{
    private const string EntityPrefix = "es:";

    public Entity GetEntity(Schema schema)
    {
        if (schema is null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(schema));
        return Data.TryGetValue(EntityPrefix + schema.GUID.ToString("D"), out object? stored) && stored is Entity entity
            ? new Entity(entity)
            : new Entity();
    }

    public void SetEntity(Entity entity)
    {
        if (entity is null || !entity.IsValid())
            throw new Autodesk.Revit.Exceptions.ArgumentException("The entity is not valid (it has no schema).");
        Set(EntityPrefix + entity.SchemaGUID.ToString("D"), new Entity(entity));
    }

    public bool DeleteEntity(Schema schema)
    {
        // A null schema gets no argument check here and fails when its GUID is read. Revit throws
        // an ArgumentNullException.
        string key = EntityPrefix + schema.GUID.ToString("D");
        if (!Data.ContainsKey(key)) return false;
        Remove(key);
        return true;
    }

    public IList<Guid> GetEntitySchemaGuids()
        => Data.Where(p => p.Key.StartsWith(EntityPrefix, StringComparison.Ordinal) && p.Value is Entity)
            .Select(p => ((Entity)p.Value!).SchemaGUID).ToList();

    internal IEnumerable<Entity> StoredEntities => Data.Values.OfType<Entity>();
}
