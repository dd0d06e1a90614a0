/*
 * Opt-in JSON model for an indexed, named clip with an active flag and a region written through
 * CliClippingRegionConverter; unknown JSON members are kept in the extension dictionary and
 * written back out.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarriVik;

[JsonObject(MemberSerialization.OptIn)]
public class ClipModel {
  [JsonProperty]
  public int Index { get; set; }
  [JsonProperty]
  public string Name { get; set; } = string.Empty;
  [JsonProperty]
  public bool IsActive { get; set; } = false;
  [JsonProperty]
  [JsonConverter( typeof( CliClippingRegionConverter ) )]
  public CLI.ClippingRegion Region { get; set; } = null;

  [JsonExtensionData]
  private Dictionary<string, JToken> _additionalData = new Dictionary<string, JToken>();

}
