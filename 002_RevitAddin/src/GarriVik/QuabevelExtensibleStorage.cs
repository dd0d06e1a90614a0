/*
 * Turns an object into JSON and stores it in the single string field of an extensible storage
 * schema on an element, or reads it back. JsonDataSchemaBase subclasses supply the schema GUID,
 * name, field and vendor settings, and calls without one use JsonDataSchemaDefault.
 */
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using System;

namespace GarriVik;

internal class QuabevelExtensibleStorage
{
    public static void SaveObjectToExtensibleStorage<T>(Element element, T data)
    {
        SaveObjectToExtensibleStorage(element, data, new JsonDataSchemaDefault());
    }

    /// <summary>
    /// Reuses the element's entity when it is valid, so the field is overwritten in place. The
    /// modifiable check runs before SetEntity, so without an open transaction an
    /// InvalidOperationException is thrown and nothing is written.
    /// </summary>
    public static void SaveObjectToExtensibleStorage<T>(Element element, T data, JsonDataSchemaBase schemaDefinition)
    {
        if (element == null || data == null) throw new ArgumentNullException(nameof(element));
        var schema = schemaDefinition.GetOrCreateSchema();

        var json = JsonConvert.SerializeObject(data);

        Entity entity = element.GetEntity(schema);
        if (!entity.IsValid())
        {
            entity = new Entity(schema);
        }
        entity.Set(schemaDefinition.FieldName, json);
        // Transaction must be active to modify Revit document (including Extensible Storage)
        if (!element.Document.IsModifiable)
            throw new System.InvalidOperationException("The document is not modifiable. Ensure that a transaction is active before attempting to modify the document.");
        element.SetEntity(entity);
    }

    public static T LoadObjectFromExtensibleStorage<T>(Element element)
    {
        return LoadObjectFromExtensibleStorage<T>(element, new JsonDataSchemaDefault());
    }
    /// <summary>
    /// Returns default, which is null for classes, when the schema is not loaded or the element has
    /// no entity under it. The schema is only looked up here, never created.
    /// </summary>
    public static T LoadObjectFromExtensibleStorage<T>(Element element, JsonDataSchemaBase schemaDefinition)
    {
        if (element == null) throw new ArgumentNullException(nameof(element));

        // Retrieve the schema
        var schema = Schema.Lookup(schemaDefinition.SchemaGuid);

        if (schema == null)
        {
            return default;
        }

        // Get the entity
        Entity entity = element.GetEntity(schema);
        if (!entity.IsValid())
        {
            return default;
        }

        // Deserialize the JSON data
        var json = entity.Get<string>(schemaDefinition.FieldName);
        return JsonConvert.DeserializeObject<T>(json);
    }
}

public class JsonDataSchemaDefault : JsonDataSchemaBase
{
    public override Guid SchemaGuid => new Guid("27D90BE4-99AC-4B70-A06C-0D18687CC8DE");
    public override string SchemaName => "QuabevelStorage";
    public override string FieldName => "Json";
    /// <summary>
    /// A null vendor id skips the access settings in GetOrCreateSchema. JsonDataSchemaClip inherits
    /// the base vendor id and so gets public read and vendor-only write.
    /// </summary>
    public override string VendorId => null;
}
    
public class JsonDataSchemaClip : JsonDataSchemaBase
{
    public override Guid SchemaGuid => new Guid("47C54A61-3E96-4F11-958F-5C4243EABE6E");
    public override string SchemaName => "QuabevelClipSettingsStore";
    public override string FieldName => "Json";
}
