/*
 * Serializes a CLI.ClippingRegion as one JSON string value made by its own ToJsonString, and on
 * read rebuilds a fresh region by handing that string to FromJsonString.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace GarriVik {
  public class CliClippingRegionConverter : JsonConverter {
    public override bool CanConvert( Type objectType ) {
      return objectType == typeof( CLI.ClippingRegion );
    }

    public override void WriteJson( JsonWriter writer, object value, JsonSerializer serializer ) {
      // Do the CLI conversion here and write the final string.
      if( value is CLI.ClippingRegion region ) {
        // The region becomes a single string token, so the surrounding JSON holds it as an escaped
        // string and not as a nested object.
        writer.WriteValue( region.ToJsonString() );
      }
      else {
        writer.WriteNull();
      }
    }

    public override object ReadJson( JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer ) {
      if( reader.TokenType == JsonToken.String ) {

        string json = ( string )reader.Value;
        var region = new CLI.ClippingRegion();
        region.FromJsonString( json );
        return region;
      }

      // Any token that is not a string, a JSON null included, gives a null region.
      return null;
    }
  }
}
