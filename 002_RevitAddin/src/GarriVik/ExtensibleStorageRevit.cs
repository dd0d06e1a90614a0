/*
 * Stores panorama camera data, a point-cloud instance id and a path, on a Revit element as JSON in
 * a v2 schema, and reads it back with a fallback to the older v1 fields. PanoCamData is the JSON
 * shape, and its extension data keeps unknown properties across round trips.
 */
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB;
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using CLI;
using IOPath = System.IO.Path;
using UIComponents;

namespace GarriVik;
using static RevitExtensions;

[JsonObject(MemberSerialization.OptIn)]
public class PanoCamData
{
    [JsonProperty]
    public long PointCloudInstanceId { get; set; }

    [JsonProperty]
    public string Path { get; set; }

    // Add this for extension data support
    [JsonExtensionData] 
    private Dictionary<string, JToken> _additionalData = new();
}



public class PanoStorage
{
    // keys for extensible storage v2
    public static readonly string keyPanoDataJson = "PanoDataJson";
    private static readonly Guid schemaGuid_v2 = new Guid("6D173DC4-7092-44D9-B680-A0A469B58789");

    // keys for extensible storage v1
    public static readonly string keyPanoPath = "PanoPath";
    public static readonly string keyPanoLinkedPointCloudInstance = "PanoLinkedPointCloudInstance";
    private static readonly Guid schemaGuid_v1 = new Guid("C212D45A-572B-4FDD-8888-0F9747171F0B");

    /// <summary>
    /// The schema is created without vendor or access settings, so the builder defaults apply.
    /// </summary>
    private static Schema GetOrCreateSchema_v2()
    {
        var schema = Schema.Lookup(schemaGuid_v2);
        if (schema == null)
        {
            var sb = new SchemaBuilder(schemaGuid_v2);
            sb.SetSchemaName("PanoStorage_v2");
            sb.AddSimpleField(keyPanoDataJson, typeof(String));
            schema = sb.Finish();
        }

        return schema;
    }

    /// <summary>
    /// Writes only when the element has no v2 entity yet, so existing data is never overwritten by
    /// this call. SetEntity needs an open transaction.
    /// </summary>
    public void StorePanoData(Element element, PanoCamData panoCamData)
    {
        var schema = GetOrCreateSchema_v2();
        var entity = element.GetEntity(schema);
        if (!entity.IsValid()) // not stored yet
        {
            entity = new Entity(schema);
            var json = JsonConvert.SerializeObject(panoCamData);
            entity.Set(keyPanoDataJson, json);
            element.SetEntity(entity);
        }
    }

    /// <summary>
    /// A valid v2 entity decides the result even if its JSON yields null; in that case false is
    /// returned and v1 is not tried. The v1 instance id is stored as a string, and long.Parse
    /// throws if that text is not a whole number.
    /// </summary>
    public bool RetrievePanoData(Element element, out PanoCamData panoCamData)
    {
        panoCamData = null;
        var schema_v1 = Schema.Lookup(schemaGuid_v1);
        var schema_v2 = Schema.Lookup(schemaGuid_v2);

        // v1 is consulted when the element holds no v2 data.
        if (schema_v2 != null && element.GetEntity(schema_v2) is { } entity_v2 && entity_v2.IsValid())
        {
            var data = entity_v2.Get<String>(keyPanoDataJson);
            panoCamData = JsonConvert.DeserializeObject<PanoCamData>(data);
            return panoCamData != null;
        }
        else if (schema_v1 != null)
        {
            var entity = element.GetEntity(schema_v1);
            if (entity == null)
                return false;
            if (!entity.IsValid())
                return false;
            panoCamData = new PanoCamData();
            panoCamData.Path = entity.Get<string>(keyPanoPath);
            var pointCloudInstanceId = entity.Get<string>(keyPanoLinkedPointCloudInstance);
            panoCamData.PointCloudInstanceId = long.Parse(pointCloudInstanceId);
            return true;
        }
        else 
            return false;
    }
}
