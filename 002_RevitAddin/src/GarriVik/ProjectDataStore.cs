/*
 * Keeps project-wide color maps as JSON on the document's ProjectInformation element through the
 * default schema of QuabevelExtensibleStorage, and loads them back.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using CLI;
using UIComponents;


namespace GarriVik;

[JsonObject(MemberSerialization.OptIn)]
public class ProjectDataStore
{
    [JsonExtensionData] 
    private Dictionary<string, JToken> _additionalData;
    
    [JsonProperty]
    public List<ColorMapModel> ColorMaps { get; set; } = new List<ColorMapModel>();

    public ProjectDataStore()
    {
        _additionalData = new Dictionary<string, JToken>();
    }
    
    public static ProjectDataStore Deserialize(Document doc)
    {
        if (doc.ProjectInformation == null) return null;
        return QuabevelExtensibleStorage.LoadObjectFromExtensibleStorage<ProjectDataStore>(doc.ProjectInformation);
    }

    /// <summary>
    /// Does nothing when there is no ProjectInformation; otherwise the helper throws if no
    /// transaction is open.
    /// </summary>
    public void Serialize(Document doc)
    {
        var projectInformation = doc.ProjectInformation;
        if (projectInformation == null) return;
        QuabevelExtensibleStorage.SaveObjectToExtensibleStorage(doc.ProjectInformation, this);
    }
}
