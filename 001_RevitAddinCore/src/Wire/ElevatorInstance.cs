#nullable enable

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire
{
  public sealed record ElevatorInstance : WireEntityData, IHasIfcGlobalId, IHasPhaseCreated, IHasPhaseDemolished, IHasPinned
  {
    /// <summary>
    /// The backing fields are read directly by the copy constructor, Equals and GetHashCode,
    /// bypassing the properties.
    /// </summary>
    private readonly Level gfa;
    private readonly Length gfb;
    private readonly Length gfc;
    private readonly long? gfd;
    private readonly ElevatorInstanceElevatorKind? gfe;
    private readonly ElevatorType gff;
    private readonly TypeProvenance? gfg;
    private readonly string gfh;
    private readonly string gfi;
    private readonly Lod? gfj;
    private readonly Mesh gfk;
    private readonly string gfl;
    private readonly string gfm;
    private readonly PlacementPoint gfn;
    private readonly string gfo;
    private readonly string gfp;
    private readonly bool? gfq;
    private readonly global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyDictionary<string, JsonElement>> gfr;
    private readonly Level gfs;
    private readonly global::System.Collections.Generic.IReadOnlyList<ValidationSuppression> gft;

    /// <summary>
    /// Used by `with` expressions. It copies every field as is, so collections and nested objects
    /// end up shared with the original. SetsRequiredMembers lets the copy skip the required
    /// initializers. A new field needs a line here and an entry in Equals, GetHashCode and
    /// PrintMembers, or copies, comparisons and printing will silently miss it.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    private ElevatorInstance (ElevatorInstance original) : base (original)
    {
      gfa = original.gfa;
      gfb = original.gfb;
      gfc = original.gfc;
      gfd = original.gfd;
      gfe = original.gfe;
      gff = original.gff;
      gfg = original.gfg;
      gfh = original.gfh;
      gfi = original.gfi;
      gfj = original.gfj;
      gfk = original.gfk;
      gfl = original.gfl;
      gfm = original.gfm;
      gfn = original.gfn;
      gfo = original.gfo;
      gfp = original.gfp;
      gfq = original.gfq;
      gfr = original.gfr;
      gfs = original.gfs;
      gft = original.gft;
    }

    /// <summary>
    /// Records of different runtime types never compare equal, even when every field matches.
    /// </summary>
    protected override global::System.Type EqualityContract => typeof(ElevatorInstance);

    /// <summary>
    /// `required` makes callers set this in C#, and System.Text.Json rejects input that lacks
    /// "base_level". The same applies to family_type and top_level.
    /// </summary>
    [JsonPropertyName ("base_level")]
    public required Level BaseLevel
    {
      get => gfa;
      init => gfa = value;
    }

    [JsonPropertyName ("cab_depth")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length CabDepth
    {
      get => gfb;
      init => gfb = value;
    }

    [JsonPropertyName ("cab_width")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length CabWidth
    {
      get => gfc;
      init => gfc = value;
    }

    [JsonPropertyName ("capacity_kg")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? CapacityKg
    {
      get => gfd;
      init => gfd = value;
    }

    [JsonPropertyName ("elevator_kind")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ElevatorInstanceElevatorKind? ElevatorKind
    {
      get => gfe;
      init => gfe = value;
    }

    [JsonPropertyName ("family_type")]
    public required ElevatorType FamilyType
    {
      get => gff;
      init => gff = value;
    }

    [JsonPropertyName ("family_type_provenance")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TypeProvenance? FamilyTypeProvenance
    {
      get => gfg;
      init => gfg = value;
    }

    [JsonPropertyName ("family_type_source")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string FamilyTypeSource
    {
      get => gfh;
      init => gfh = value;
    }

    [JsonPropertyName ("ifc_global_id")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string IfcGlobalId
    {
      get => gfi;
      init => gfi = value;
    }

    [JsonPropertyName ("lod")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Lod? Lod
    {
      get => gfj;
      init => gfj = value;
    }

    [JsonPropertyName ("mesh")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Mesh Mesh
    {
      get => gfk;
      init => gfk = value;
    }

    [JsonPropertyName ("fennora_element_uid")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string FennoRaElementUid
    {
      get => gfl;
      init => gfl = value;
    }

    [JsonPropertyName ("name")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Name
    {
      get => gfm;
      init => gfm = value;
    }

    [JsonPropertyName ("origin")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PlacementPoint Origin
    {
      get => gfn;
      init => gfn = value;
    }

    [JsonPropertyName ("phase_created")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string PhaseCreated
    {
      get => gfo;
      init => gfo = value;
    }

    [JsonPropertyName ("phase_demolished")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string PhaseDemolished
    {
      get => gfp;
      init => gfp = value;
    }

    [JsonPropertyName ("pinned")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Pinned
    {
      get => gfq;
      init => gfq = value;
    }

    /// <summary>
    /// Maps a set name to its properties. Values stay as raw JsonElement, so their shape is not
    /// checked here.
    /// </summary>
    [JsonPropertyName ("property_sets")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyDictionary<string, JsonElement>> PropertySets
    {
      get => gfr;
      init => gfr = value;
    }

    [JsonPropertyName ("top_level")]
    public required Level TopLevel
    {
      get => gfs;
      init => gfs = value;
    }

    [JsonPropertyName ("validation_suppressions")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public global::System.Collections.Generic.IReadOnlyList<ValidationSuppression> ValidationSuppressions
    {
      get => gft;
      init => gft = value;
    }

    /// <inheritdoc/>
    public override string ToString ()
    {
      global::System.Text.StringBuilder stringBuilder = new global::System.Text.StringBuilder ();
      stringBuilder.Append ("ElevatorInstance");
      stringBuilder.Append (" { ");
      // The result is "ElevatorInstance { BaseLevel = ..., ValidationSuppressions = ... }".
      if (PrintMembers (stringBuilder))
      {
        stringBuilder.Append (' ');
      }

      stringBuilder.Append ('}');
      return stringBuilder.ToString ();
    }

    /// <inheritdoc/>
    protected override bool PrintMembers (global::System.Text.StringBuilder builder)
    {
      // A comma is added only if the base printed members, so there is no leading ", " when it
      // printed none.
      if (base.PrintMembers (builder))
      {
        builder.Append (", ");
      }

      builder.Append ("BaseLevel = ");
      builder.Append ((object)BaseLevel);
      builder.Append (", CabDepth = ");
      builder.Append ((object)CabDepth);
      builder.Append (", CabWidth = ");
      builder.Append ((object)CabWidth);
      builder.Append (", CapacityKg = ");
      // Calling ToString on a null nullable gives an empty string, so CapacityKg, ElevatorKind,
      // FamilyTypeProvenance, Lod and Pinned print as blank when unset. Null strings and objects
      // also append nothing.
      builder.Append (CapacityKg.ToString ());
      builder.Append (", ElevatorKind = ");
      builder.Append (ElevatorKind.ToString ());
      builder.Append (", FamilyType = ");
      builder.Append ((object)FamilyType);
      builder.Append (", FamilyTypeProvenance = ");
      builder.Append (FamilyTypeProvenance.ToString ());
      builder.Append (", FamilyTypeSource = ");
      builder.Append (FamilyTypeSource);
      builder.Append (", IfcGlobalId = ");
      builder.Append (IfcGlobalId);
      builder.Append (", Lod = ");
      builder.Append (Lod.ToString ());
      builder.Append (", Mesh = ");
      builder.Append ((object)Mesh);
      builder.Append (", FennoRaElementUid = ");
      builder.Append (FennoRaElementUid);
      builder.Append (", Name = ");
      builder.Append (Name);
      builder.Append (", Origin = ");
      builder.Append ((object)Origin);
      builder.Append (", PhaseCreated = ");
      builder.Append (PhaseCreated);
      builder.Append (", PhaseDemolished = ");
      builder.Append (PhaseDemolished);
      builder.Append (", Pinned = ");
      builder.Append (Pinned.ToString ());
      builder.Append (", PropertySets = ");
      builder.Append ((object)PropertySets);
      builder.Append (", TopLevel = ");
      builder.Append ((object)TopLevel);
      builder.Append (", ValidationSuppressions = ");
      builder.Append ((object)ValidationSuppressions);
      // This always returns true, so ToString always adds the space before "}".
      return true;
    }

    /// <inheritdoc/>
    public override int GetHashCode ()
    {
      // Fields are folded in the same order as Equals: hash = hash * -1521134295 + fieldHash.
      // Overflow wraps silently in the default unchecked context. A null field contributes 0.
      // Records that are equal must hash equal, so this list must stay in step with Equals.
      return (((((((((((((((((((base.GetHashCode () * -1521134295 + EqualityComparer<Level>.Default.GetHashCode (gfa)) * -1521134295 + EqualityComparer<Length>.Default.GetHashCode (gfb)) * -1521134295 + EqualityComparer<Length>.Default.GetHashCode (gfc)) * -1521134295 + EqualityComparer<long?>.Default.GetHashCode (gfd)) * -1521134295 + EqualityComparer<ElevatorInstanceElevatorKind?>.Default.GetHashCode (gfe)) * -1521134295 + EqualityComparer<ElevatorType>.Default.GetHashCode (gff)) * -1521134295 + EqualityComparer<TypeProvenance?>.Default.GetHashCode (gfg)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode (gfh)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode (gfi)) * -1521134295 + EqualityComparer<Lod?>.Default.GetHashCode (gfj)) * -1521134295 + EqualityComparer<Mesh>.Default.GetHashCode (gfk)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode (gfl)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode (gfm)) * -1521134295 + EqualityComparer<PlacementPoint>.Default.GetHashCode (gfn)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode (gfo)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode (gfp)) * -1521134295 + EqualityComparer<bool?>.Default.GetHashCode (gfq)) * -1521134295 + EqualityComparer<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyDictionary<string, JsonElement>>>.Default.GetHashCode (gfr)) * -1521134295 + EqualityComparer<Level>.Default.GetHashCode (gfs)) * -1521134295 + EqualityComparer<global::System.Collections.Generic.IReadOnlyList<ValidationSuppression>>.Default.GetHashCode (gft);
    }

    /// <inheritdoc/>
    public bool Equals (ElevatorInstance? other)
    {
      // Equal references return true at once. base.Equals rejects null and a different
      // EqualityContract, so `other!` is only dereferenced for a non-null ElevatorInstance.
      // PropertySets and ValidationSuppressions are compared through their own Equals. A plain
      // Dictionary or List therefore matches only the same instance, not one with equal contents.
      return (object)this == other || (base.Equals (other) && EqualityComparer<Level>.Default.Equals (gfa, other!.gfa) && EqualityComparer<Length>.Default.Equals (gfb, other.gfb) && EqualityComparer<Length>.Default.Equals (gfc, other.gfc) && EqualityComparer<long?>.Default.Equals (gfd, other.gfd) && EqualityComparer<ElevatorInstanceElevatorKind?>.Default.Equals (gfe, other.gfe) && EqualityComparer<ElevatorType>.Default.Equals (gff, other.gff) && EqualityComparer<TypeProvenance?>.Default.Equals (gfg, other.gfg) && EqualityComparer<string>.Default.Equals (gfh, other.gfh) && EqualityComparer<string>.Default.Equals (gfi, other.gfi) && EqualityComparer<Lod?>.Default.Equals (gfj, other.gfj) && EqualityComparer<Mesh>.Default.Equals (gfk, other.gfk) && EqualityComparer<string>.Default.Equals (gfl, other.gfl) && EqualityComparer<string>.Default.Equals (gfm, other.gfm) && EqualityComparer<PlacementPoint>.Default.Equals (gfn, other.gfn) && EqualityComparer<string>.Default.Equals (gfo, other.gfo) && EqualityComparer<string>.Default.Equals (gfp, other.gfp) && EqualityComparer<bool?>.Default.Equals (gfq, other.gfq) && EqualityComparer<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyDictionary<string, JsonElement>>>.Default.Equals (gfr, other.gfr) && EqualityComparer<Level>.Default.Equals (gfs, other.gfs) && EqualityComparer<global::System.Collections.Generic.IReadOnlyList<ValidationSuppression>>.Default.Equals (gft, other.gft));
    }

    /// <summary>Initializes a new instance of <see cref="ElevatorInstance"/>.</summary>
    public ElevatorInstance ()
    {
    }
  }

  /// <inheritdoc cref="ElevatorInstance.ElevatorKind"/>
  internal sealed class ElevatorInstanceElevatorKindJsonConverter : JsonConverter<ElevatorInstanceElevatorKind>
  {
    /// <inheritdoc/>
    public override ElevatorInstanceElevatorKind Read (ref Utf8JsonReader reader, global::System.Type typeToConvert, JsonSerializerOptions options)
    {
      // Discards mark the parameters as used. Reading does not depend on them.
      _ = typeToConvert;
      _ = options;
      // Matching is exact and case-sensitive: "Passenger" is rejected. Any other text throws
      // through WireJson.NoMember, naming the type and the value it got.
      return WireJson.ReadString (ref reader, "ElevatorInstanceElevatorKind") switch
      {
        "passenger" => ElevatorInstanceElevatorKind.Passenger,
        "freight" => ElevatorInstanceElevatorKind.Freight,
        "service" => ElevatorInstanceElevatorKind.Service,
        "accessible" => ElevatorInstanceElevatorKind.Accessible,
        "firefighter" => ElevatorInstanceElevatorKind.Firefighter,
        { } member => throw WireJson.NoMember ("ElevatorInstanceElevatorKind", member),
      };
    }

    /// <inheritdoc/>
    public override void Write (Utf8JsonWriter writer, ElevatorInstanceElevatorKind value, JsonSerializerOptions options)
    {
      _ = options;
      // Writes the same lower-case names that Read accepts. An integer cast to the enum outside
      // the five members throws instead of writing a number.
      writer.WriteStringValue (value switch
      {
        ElevatorInstanceElevatorKind.Passenger => "passenger",
        ElevatorInstanceElevatorKind.Freight => "freight",
        ElevatorInstanceElevatorKind.Service => "service",
        ElevatorInstanceElevatorKind.Accessible => "accessible",
        ElevatorInstanceElevatorKind.Firefighter => "firefighter",
        var missing => throw new global::System.ArgumentOutOfRangeException (nameof (value), missing, null),
      });
    }
  }
}
