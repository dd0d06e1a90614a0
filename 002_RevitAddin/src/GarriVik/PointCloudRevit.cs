/*
 * Attaches point cloud source data to a Revit element and reads it back. PointCloudData carries
 * the main path, extra paths and an optional local-to-reference transform; the transform is kept
 * in JSON as four three-number arrays and converted to a Revit Transform on demand. Each store
 * writes the JSON to a v2 schema and the main path to a v1 schema. Reading prefers v2 and falls
 * back to a v1 path with no transform and no extra paths.
 */
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB;
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using CLI;
using Autodesk.Revit.UI;
using IOPath = System.IO.Path;

namespace GarriVik;

using System;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

[JsonObject(MemberSerialization.OptIn)]
public class PointCloudData
{
    // Constructor to initialize the _additionalData field
    public PointCloudData()
    {
        PointCloudPath = string.Empty; // Default value to prevent nulls if needed
        // JSON values replace these defaults on load, so a stored null for the path list still
        // arrives as null; RetrievePointCloudData_v2 repairs that case.
        AdditionalPointCloudPaths = new List<string>();
        LocalToReferenceTransformSerializable = null;
        _additionalData = new Dictionary<string, JToken>();
    }
    [JsonProperty]
    public string PointCloudPath { get; set; }
    [JsonProperty]
    public List<string> AdditionalPointCloudPaths { get; set; }
    
    [JsonProperty]
    public TransformSerializable LocalToReferenceTransformSerializable { get; set; }
    
    /// <summary>
    /// This property does not serialized itself but uses LocalToReferenceTransformSerializable to store and retrieve the transform
    /// </summary>
    public Transform LocalToReferenceTransform
    {
        get
        {
            // A missing stored transform yields null, not the identity. Otherwise the getter
            // starts from Identity and overwrites all four parts, reading indices 0 to 2 of each
            // array, so each array needs at least three entries. For example, Origin [1, 2, 3]
            // becomes XYZ(1, 2, 3).
            if (LocalToReferenceTransformSerializable == null)
                return null;
            var transform = Transform.Identity;
            transform.Origin = new XYZ(LocalToReferenceTransformSerializable.Origin[0],
                LocalToReferenceTransformSerializable.Origin[1], LocalToReferenceTransformSerializable.Origin[2]);
            transform.BasisX = new XYZ(LocalToReferenceTransformSerializable.BasisX[0],
                LocalToReferenceTransformSerializable.BasisX[1], LocalToReferenceTransformSerializable.BasisX[2]);
            transform.BasisY = new XYZ(LocalToReferenceTransformSerializable.BasisY[0],
                LocalToReferenceTransformSerializable.BasisY[1], LocalToReferenceTransformSerializable.BasisY[2]);
            transform.BasisZ = new XYZ(LocalToReferenceTransformSerializable.BasisZ[0],
                LocalToReferenceTransformSerializable.BasisZ[1], LocalToReferenceTransformSerializable.BasisZ[2]);
            return transform;
        }
        set
        {
            // Setting null clears the stored transform. Any other value is copied component by
            // component into new arrays, so later changes to the Transform do not reach the stored
            // copy.
            if (value == null)
                LocalToReferenceTransformSerializable = null;
            else
            {
                var transform = new TransformSerializable();
                transform.Origin = new double[] { value.Origin.X, value.Origin.Y, value.Origin.Z };
                transform.BasisX = new double[] { value.BasisX.X, value.BasisX.Y, value.BasisX.Z };
                transform.BasisY = new double[] { value.BasisY.X, value.BasisY.Y, value.BasisY.Z };
                transform.BasisZ = new double[] { value.BasisZ.X, value.BasisZ.Y, value.BasisZ.Z };
                LocalToReferenceTransformSerializable = transform;
            }
        }
    }
    

    

    // Add this for extension data support
    [JsonExtensionData] 
    private Dictionary<string, JToken> _additionalData;
}

/// <summary>
/// The class has no opt-in attribute, so Newtonsoft serializes its public properties by default.
/// Each array is read in X, Y, Z order.
/// </summary>
public class TransformSerializable
{
    public double[] Origin { get; set; }
    public double[] BasisX { get; set; }
    public double[] BasisY { get; set; }
    public double[] BasisZ { get; set; }
}

public class PointCloudPathStorage
{
    // keys for extensible storage v2
    public static readonly string keyPointCloudDataJson = "PointCloudData";
    private static readonly Guid schemaGuid_v2 = new Guid("AC2B98F3-5497-4B51-8237-E9C1A445BECC");
    // keys for extensible storage v1
    public static readonly string keyPointCloudPath = "PointCloudPath";
    private static readonly Guid schemaGuid_v1 = new Guid("97E8F74C-7E78-4C37-933D-27471CF01F73");
    

    /// <summary>
    /// The v1 schema keeps only the main path as a string. Creating it on store lets
    /// RetrievePointCloudPath_v1 read that path as well.
    /// </summary>
    private static Schema GetOrCreateSchema_v1() 
    {
        var schema = Schema.Lookup(schemaGuid_v1);
        if (schema == null) 
        {
            var sb = new SchemaBuilder(schemaGuid_v1);
            sb.SetSchemaName("PointCloudStorage");
            sb.AddSimpleField(keyPointCloudPath, typeof(String)); // The file path stored as a string
            schema = sb.Finish();
        }
        return schema;
    }

    private static Schema GetOrCreateSchema_v2() 
    {
        var schema = Schema.Lookup(schemaGuid_v2);
        if (schema == null) 
        {
            var sb = new SchemaBuilder(schemaGuid_v2);
            sb.SetSchemaName("PointCloudStorage_v2");
            sb.AddSimpleField(keyPointCloudDataJson, typeof(String)); // The point cloud data stored as json
            schema = sb.Finish();
        }
        return schema;
    }

    private void StorePointCloudData_v1(Element element, PointCloudData pointCloudData)
    {
        var schema = GetOrCreateSchema_v1();
        // Create and store the Entity
        Entity entity = new Entity(schema);
        entity.Set(keyPointCloudPath, pointCloudData.PointCloudPath); // Store the path
        element.SetEntity(entity);
    }
    
    /// <summary>
    /// Writes a new v2 entity, which replaces any earlier one of that schema on the element, then
    /// writes the v1 path, so both schemas hold the same main path. An open transaction is
    /// required.
    /// </summary>
    public void StorePointCloudData(Element element, PointCloudData pointCloudData)
    {
        var schema = GetOrCreateSchema_v2();
        // Create and store the Entity
        Entity entity = new Entity(schema);
        var json = JsonConvert.SerializeObject(pointCloudData);
        entity.Set(keyPointCloudDataJson, json);
        element.SetEntity(entity);
        StorePointCloudData_v1(element, pointCloudData);
    }

    /// <summary>
    /// Retrieves the point cloud data from the element's storage.
    /// </summary>
    /// <param name="element">The Revit element to retrieve data from.</param>
    public PointCloudData RetrievePointCloudData(Element element)
    {
        // Returns null only when neither schema has data. An element with only a v1 path gets a
        // PointCloudData with that path, no transform and an empty extra-path list.
        var pointCloudData = RetrievePointCloudData_v2(element);
        if (pointCloudData != null)
            return pointCloudData;
        var v1path = RetrievePointCloudPath_v1(element);
        return v1path!=null ? new PointCloudData(){
                    PointCloudPath = v1path,
                    LocalToReferenceTransform = null,
                    AdditionalPointCloudPaths = new List<string>()} : null;

    }
    
    private PointCloudData RetrievePointCloudData_v2(Element element)
    {
        // The schema is looked up, not created. If the v2 schema is unknown, nothing can be stored
        // under it, so null is returned.
        var schema = Schema.Lookup(schemaGuid_v2);
        if (schema == null) 
        {
            return null;
        }
        var entity = element.GetEntity(schema);
        if (entity == null) 
        {
            return null;
        }
        if (entity.IsValid()) 
        {
            var json = entity.Get<string>(keyPointCloudDataJson);
            if(json==null)
                return null;
            var pointcloudData = JsonConvert.DeserializeObject<PointCloudData>(json);
            // Without this step, JSON holding null for the extra paths would leave the list null
            // for callers.
            if(pointcloudData.AdditionalPointCloudPaths == null)
                pointcloudData.AdditionalPointCloudPaths = new List<string>();
            return pointcloudData;
        }
        else 
        {
            return null;
        }
    }
    
    private string RetrievePointCloudPath_v1(Element element)
    {
        // Follows the same lookup-only pattern as v2: a missing schema or an invalid entity yields
        // null, and the caller then returns null overall.
        var schema = Schema.Lookup(schemaGuid_v1);
        if (schema == null) 
        {
            return null;
        }
    
        var entity = element.GetEntity(schema);
        if (entity == null) 
        {
            return null;
        }
    
        if (entity.IsValid()) 
        {
            return entity.Get<string>(keyPointCloudPath);
        }
        else 
        {
            return null;
        }
    }
}
