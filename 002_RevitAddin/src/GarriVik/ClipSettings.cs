/*
 * Holds the point-cloud clipping state for a Revit document and saves it as JSON in one
 * DataStorage element. ClipSettings keeps the saved regions, an optional combined Current region,
 * the all-points flag and a one-level snapshot of which regions were active, and its computed
 * properties derive the region that is applied. ClipSettingsStore finds or creates the storage
 * element, checks the element out in workshared models, and passes the object to
 * QuabevelExtensibleStorage with the clip schema. Saving needs an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using CLI;
using ModernWpf.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace GarriVik;

/// <summary>
/// Only members marked JsonProperty are written, so the computed region properties below are never
/// stored and are rebuilt from the saved lists on each read.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public class ClipSettings
{
    [JsonProperty]
    public ClipModel ClippingRegionCurrent { get; set; } // named to "Current" only for writing the json file
    [JsonProperty]
    public List<ClipModel> ClippingRegions { get; set; } = new List<ClipModel>();
    [JsonProperty]
    public bool IsAllPointsActive { get; set; } = true;

    /// <summary>
    /// Holds the Index values of regions that were active when CreateSnapshot ran, not their list
    /// positions.
    /// </summary>
    [JsonProperty]
    public List<int> SnapshotActiveIndices { get; set; } = new List<int>();
    [JsonProperty]
    public bool SnapshotIsAllPointsActive { get; set; } = false;
    [JsonProperty]
    public bool HasSnapshot { get; set; } = false;
    [JsonProperty]
    public bool IsSnapshotInverted { get; set; } = false;


    // Add this for extension data support
    [JsonExtensionData]
    private Dictionary<string, JToken> _additionalData = new Dictionary<string, JToken>();

    /// <summary>
    /// Returns null, meaning no clipping, when all points are active. Otherwise unions are
    /// flattened one level and merged with plain regions: active A plus active union(B, C) gives
    /// union(A, B, C). A single region is returned as is, and no active regions give an empty
    /// union.
    /// </summary>
    public ClippingRegion ClippingRegionEffective
    {
        get
        {
            if (IsAllPointsActive)
                return null; // all points
            
            var activeRegions = new List<ClippingRegion>();
            var regions = ClippingRegions.Where(r => r.IsActive).Select(r => r.Region).Concat(
                ClippingRegionCurrent != null && ClippingRegionCurrent.IsActive ? new[]{ClippingRegionCurrent.Region} : Array.Empty<ClippingRegion>());
            foreach (var r in regions)
            {
                if (r is UnionClippingRegion union)
                {
                    for (int i = 0; i < union.Count; i++)
                    {
                        activeRegions.Add(union[i]);
                    }
                }
                else
                {
                    activeRegions.Add(r);
                }
            }
            if  (activeRegions.Count == 1)
            {
                return activeRegions[0];
            }
            return new UnionClippingRegion(activeRegions);
        }
    }

    /// <summary>
    /// Unions are not flattened and the all-points flag is ignored, so this list can be non-empty
    /// even when nothing is clipped.
    /// </summary>
    public List<ClippingRegion> ActiveClippingRegions => ClippingRegions.Where(r => r.IsActive).Select(r => r.Region).Concat(
        ClippingRegionCurrent != null && ClippingRegionCurrent.IsActive ? new[] { ClippingRegionCurrent.Region } : Array.Empty<ClippingRegion>()).ToList();

    /// <summary>
    /// Packs all active saved regions into one union named Current, or clears it when all points
    /// are active. CreateSnapshot does nothing while this region exists.
    /// </summary>
    internal void UpdateClippingRegionCurrent()
    {
        if (!IsAllPointsActive)
        {
            ClippingRegionCurrent = new ClipModel
            {
                Region = new UnionClippingRegion(ClippingRegions.Where(r => r.IsActive).Select(r => r.Region).ToList()),
                Name = "Current",
                IsActive = true
            };
        }
        else
            ClippingRegionCurrent = null;


    }

    internal void DeactivateAll()
    {
        IsAllPointsActive = false;
        foreach (var r in ClippingRegions)
            r.IsActive = false;
    }

    /// <summary>
    /// Regions with indices 3 and 7 give 7, and an empty list gives 0.
    /// </summary>
    internal int GetMaxIndex() => ClippingRegions.Select(r => r.Index).DefaultIfEmpty(0).Max();

    /// <summary>
    /// A new snapshot replaces any earlier one and resets the inverted flag.
    /// </summary>
    public void CreateSnapshot()
    {
        if (ClippingRegionCurrent == null)
        {
            SnapshotActiveIndices = ClippingRegions.Where(r => r.IsActive).Select(r => r.Index).ToList();
            SnapshotIsAllPointsActive = IsAllPointsActive;
            HasSnapshot = true;
            IsSnapshotInverted = false;
        }
    }

    /// <summary>
    /// Restoring consumes the snapshot, so a second call only clears Current. A region whose index
    /// was not recorded is turned off.
    /// </summary>
    public void RestoreSnapshot()
    {
        if (HasSnapshot)
        {
            IsAllPointsActive = SnapshotIsAllPointsActive;
            foreach (var r in ClippingRegions)
            {
                r.IsActive = SnapshotActiveIndices.Contains(r.Index);
            }
            ClippingRegionCurrent = null;
            ClearSnapshot();
        }
        else
        {
            ClippingRegionCurrent = null;
        }
    }
    public void ClearSnapshot()
    {
        HasSnapshot = false;
        IsSnapshotInverted = false;
        SnapshotActiveIndices.Clear();
    }

}

[JsonObject(MemberSerialization.OptIn)]
public class ClipSettingsStore
{
    [JsonExtensionData] 
    private Dictionary<string, JToken> _additionalData;
    
    [JsonProperty]
    public ClipSettings ClipSettings { get; set; } = new ClipSettings();

    private static JsonDataSchemaBase _schemaDefinition = new JsonDataSchemaClip();
    
    public ClipSettingsStore()
    {
        _additionalData = new Dictionary<string, JToken>();
    }
    
    
    /// <summary>
    /// Returns null when no storage element holds a valid clip entity. The schema is created on
    /// first use so the entity check has a schema to test.
    /// </summary>
    public static ClipSettingsStore Deserialize(Document doc)
    {
        var schema = _schemaDefinition.GetOrCreateSchema();
        var storage = GetStorageElement(doc, schema);
        if (storage == null) return null;
        return QuabevelExtensibleStorage.LoadObjectFromExtensibleStorage<ClipSettingsStore>(storage, _schemaDefinition);
    }

    public (bool,string) Serialize(Document doc)
    {
        var schema = _schemaDefinition.GetOrCreateSchema();
        var storage = GetStorageElement(doc, schema);
        // In a workshared model the storage element is checked out before writing. If another user
        // owns it, the save is refused with a message naming that owner and the element is left
        // unchanged.
        if (doc.IsWorkshared && storage!=null)
        {
            var checkoutStatus = WorksharingUtils.GetCheckoutStatus(doc,storage.Id);
            if(checkoutStatus == CheckoutStatus.OwnedByOtherUser)
            {
                var owner = WorksharingUtils.GetWorksharingTooltipInfo(doc, storage.Id).Owner;
                return ( false, $"The clipping is currently being modified by '{owner}'. Please wait until they synchronize with central. Any change will be only temporary and not part of the central model");
            }
            WorksharingUtils.CheckoutElements(doc, new[]{storage.Id}); 
        }
        if (storage == null)
        {
            storage = DataStorage.Create(doc);
        }

        // Failures inside the helper, including its error when no transaction is open, come back
        // as a false result with the message.
        try
        {
            QuabevelExtensibleStorage.SaveObjectToExtensibleStorage(storage, this, _schemaDefinition);
            return (true, $"");
        }
        catch (Exception e)
        {
            return ( false, $"Failed to save: {e.Message}");
        }
    }

    /// <summary>
    /// When several elements carry the clip entity, keeps the one with the lowest id and deletes
    /// the rest, but only if a transaction is open. Outside a transaction the duplicates stay, but
    /// the same element is still returned.
    /// </summary>
    private static DataStorage GetStorageElement(Document doc, Schema schema)
    {
        //Delegate for filtering extensible storage entities that is valid
        var storageElements = new FilteredElementCollector(doc).OfClass(typeof(DataStorage))
            .Cast<DataStorage>()
            .Where(ds => ds.GetEntity(schema).IsValid())
            .OrderBy(ds => ds.Id.ToLongValue()).ToList();
        if (storageElements.Count > 1)
        {
            var keptElement = storageElements.First();
            if (doc.IsModifiable)
            {
                var elementsToDelete = storageElements.Skip(1).Select(ds => ds.Id).ToList();
                doc.Delete(elementsToDelete);
            }
            return keptElement;
        }
        return storageElements.FirstOrDefault();
    }
}

public abstract class JsonDataSchemaBase
{
    public abstract Guid SchemaGuid { get; }
    public abstract string SchemaName { get; }
    public abstract string FieldName { get; }
    
    public virtual string VendorId => "IXSANIA";
    
    /// <summary>
    /// An existing schema with this GUID is returned unchanged, so edits to the name, field or
    /// access settings only take effect under a new GUID. A non-empty vendor id gives public read
    /// and vendor-only write; otherwise the builder defaults stay.
    /// </summary>
    public Schema GetOrCreateSchema()
    {
        var schema = Schema.Lookup(SchemaGuid);
        if (schema != null) return schema;

        var builder = new SchemaBuilder(SchemaGuid);
        builder.SetSchemaName(SchemaName);
        if (!string.IsNullOrEmpty(VendorId))
        {
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Vendor);
            builder.SetVendorId(VendorId);
        }
        builder.AddSimpleField(FieldName, typeof(string));
        
        return builder.Finish();
    }
}
