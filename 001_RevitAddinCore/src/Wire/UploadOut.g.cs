#pragma warning disable 1591

using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>UploadOut (producer → C#).</summary>
public sealed record UploadOut
{
    /// <summary>transport: UploadOutTransport (producer → C#).</summary>
    [JsonPropertyName(@"transport")]
    public required UploadOutTransport Transport { get; init; }

    /// <summary>upload_headers: map[string, string] (producer → C#). Optional — write null (omit) when unset.</summary>
    [JsonPropertyName(@"upload_headers"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary< string, string >? UploadHeaders { get; init; }

    /// <summary>upload_url: string (producer → C#). Optional — write null (omit) when unset.</summary>
    [JsonPropertyName(@"upload_url"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? UploadUrl { get; init; }

    /// <summary>uploaded: bool (producer → C#). Optional — write null (omit) when unset.</summary>
    [JsonPropertyName(@"uploaded"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Uploaded { get; init; }
}


/// <summary>UploadOutTransport (producer → C#).</summary>
[JsonConverter(typeof(UploadOutTransportJsonConverter))]
public enum UploadOutTransport
{
    Inline,
    ObjectRef,
}


internal sealed class UploadOutTransportJsonConverter : JsonConverter< UploadOutTransport >
{
    public override UploadOutTransport Read( ref Utf8JsonReader reader , Type typeToConvert , JsonSerializerOptions options )
    {
        var value = WireJson.ReadString( ref reader , @"UploadOutTransport" );
        return value switch
        {
            @"inline" => UploadOutTransport.Inline ,
            @"object_ref" => UploadOutTransport.ObjectRef ,
            not null => throw WireJson.NoMember( @"UploadOutTransport" , value ) ,
        };
    }

    public override void Write( Utf8JsonWriter writer , UploadOutTransport value , JsonSerializerOptions options )
    {
        writer.WriteStringValue( value switch
        {
            UploadOutTransport.Inline => @"inline" ,
            UploadOutTransport.ObjectRef => @"object_ref" ,
            _ => throw new ArgumentOutOfRangeException( nameof( value ) , value , null ) ,
        } );
    }
}
