// Stand-in for Revit's API (Autodesk.Revit.DB.ExtensibleStorage): a schema of extensible storage,
// registered for the session (as in Revit) and carried in every saved document that uses it.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.ExtensibleStorage;

public partial class Schema
{
    private static readonly Dictionary<Guid, Schema> Registered = new();
    private static readonly object Gate = new();
    private readonly List<Field> _fields = new();

    internal Schema(Guid guid, string name, string vendorId, AccessLevel read, AccessLevel write, string documentation)
    {
        GUID = guid;
        SchemaName = name;
        VendorId = vendorId;
        ReadAccessLevel = read;
        WriteAccessLevel = write;
        Documentation = documentation;
    }

    public Guid GUID { get; }
    public string SchemaName { get; }
    public string VendorId { get; }
    public string Documentation { get; }
    public AccessLevel ReadAccessLevel { get; }
    public AccessLevel WriteAccessLevel { get; }
    public bool IsValidObject => true;

    public static Schema? Lookup(Guid guid)
    {
        lock (Gate) return Registered.TryGetValue(guid, out Schema? schema) ? schema : null;
    }

    public static IList<Schema> ListSchemas()
    {
        lock (Gate) return Registered.Values.ToList();
    }

    public IList<Field> ListFields() => _fields.ToList();

    public Field? GetField(string fieldName) => _fields.FirstOrDefault(f => f.FieldName == fieldName);

    /// <summary>
    /// Access is always granted here; Revit decides it by comparing the schema's access levels and
    /// vendor id with the calling add-in's.
    /// </summary>
    public bool ReadAccessGranted() => true;
    public bool WriteAccessGranted() => true;

    internal void AddField(Field field) => _fields.Add(field);

    internal static Schema Register(Schema schema)
    {
        lock (Gate)
        {
            if (Registered.TryGetValue(schema.GUID, out Schema? existing)) return existing;
            Registered[schema.GUID] = schema;
            return schema;
        }
    }

    internal static bool IsRegistered(Guid guid)
    {
        lock (Gate) return Registered.ContainsKey(guid);
    }

    public override string ToString() => SchemaName;
}
