#pragma warning disable 1591

using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>WallAssemblyRepresentation (producer → C#).</summary>
[JsonConverter(typeof(WallAssemblyRepresentationJsonConverter))]
public enum WallAssemblyRepresentation
{
    Compound,
    Separate,
    Independent,
    Unresolved,
}


internal sealed class WallAssemblyRepresentationJsonConverter : JsonConverter< WallAssemblyRepresentation >
{
    public override WallAssemblyRepresentation Read( ref Utf8JsonReader reader , Type typeToConvert , JsonSerializerOptions options )
    {
        var value = WireJson.ReadString( ref reader , @"WallAssemblyRepresentation" );
        return value switch
        {
            @"compound" => WallAssemblyRepresentation.Compound ,
            @"separate" => WallAssemblyRepresentation.Separate ,
            @"independent" => WallAssemblyRepresentation.Independent ,
            @"unresolved" => WallAssemblyRepresentation.Unresolved ,
            not null => throw WireJson.NoMember( @"WallAssemblyRepresentation" , value ) ,
        };
    }

    public override void Write( Utf8JsonWriter writer , WallAssemblyRepresentation value , JsonSerializerOptions options )
    {
        writer.WriteStringValue( value switch
        {
            WallAssemblyRepresentation.Compound => @"compound" ,
            WallAssemblyRepresentation.Separate => @"separate" ,
            WallAssemblyRepresentation.Independent => @"independent" ,
            WallAssemblyRepresentation.Unresolved => @"unresolved" ,
            _ => throw new ArgumentOutOfRangeException( nameof( value ) , value , null ) ,
        } );
    }
}
