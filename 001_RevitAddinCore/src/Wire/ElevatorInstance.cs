/*
 * An immutable wire record for one elevator element, read from and written to JSON under
 * snake_case keys. Three members are required (base_level, top_level, family_type); the rest are
 * optional, and each carries WhenWritingNull so a null value drops its key on write. Equality,
 * hashing and printing all visit the same twenty backing fields, in one fixed order, after the
 * base record's own members. A with-expression copies every field through the private copy
 * constructor. A converter class at the bottom maps the elevator-kind enum to and from fixed
 * lowercase strings, and throws on anything else.
 */
#nullable enable

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire
{
  /// <summary>
  /// Properties use explicit backing fields instead of a positional record, so equality, hashing,
  /// printing and copying read the fields directly. A new field must be added in five places: the
  /// copy constructor, PrintMembers, GetHashCode, Equals and the property itself.
  /// </summary>
  public sealed record ElevatorInstance : WireEntityData, IHasIfcGlobalId, IHasPhaseCreated, IHasPhaseDemolished, IHasPinned
  {
    private readonly Level _baseLevel;
    private readonly Length _cabDepth;
    private readonly Length _cabWidth;
    private readonly long? _capacityKg;
    private readonly ElevatorInstanceElevatorKind? _elevatorKind;
    private readonly ElevatorType _familyType;
    private readonly TypeProvenance? _familyTypeProvenance;
    private readonly string _familyTypeSource;
    private readonly string _ifcGlobalId;
    private readonly Lod? _lod;
    private readonly Mesh _mesh;
    private readonly string _fennoRaElementUid;
    private readonly string _name;
    private readonly PlacementPoint _origin;
    private readonly string _phaseCreated;
    private readonly string _phaseDemolished;
    private readonly bool? _pinned;
    /// <summary>
    /// Both levels of keys are strings, and the leaves stay as raw JsonElement values, so any JSON
    /// shape is kept without a typed model. Equality and hashing treat the outer dictionary as an
    /// object through its own Equals and GetHashCode. Two separately built dictionaries with the
    /// same entries therefore compare equal only if their concrete type overrides those methods.
    /// </summary>
    private readonly global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyDictionary<string, JsonElement>> _propertySets;
    private readonly Level _topLevel;
    private readonly global::System.Collections.Generic.IReadOnlyList<ValidationSuppression> _validationSuppressions;

    /// <summary>
    /// SetsRequiredMembers lets a with-expression call this constructor without setting BaseLevel,
    /// FamilyType and TopLevel again. The constructor copies all three fields, so the required rule
    /// still holds on the copy.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    private ElevatorInstance (ElevatorInstance original) : base (original)
    {
      // Each field is copied by assignment, so reference-typed members such as the mesh and the
      // collections are shared between the original and the copy, not cloned.
      _baseLevel = original._baseLevel;
      _cabDepth = original._cabDepth;
      _cabWidth = original._cabWidth;
      _capacityKg = original._capacityKg;
      _elevatorKind = original._elevatorKind;
      _familyType = original._familyType;
      _familyTypeProvenance = original._familyTypeProvenance;
      _familyTypeSource = original._familyTypeSource;
      _ifcGlobalId = original._ifcGlobalId;
      _lod = original._lod;
      _mesh = original._mesh;
      _fennoRaElementUid = original._fennoRaElementUid;
      _name = original._name;
      _origin = original._origin;
      _phaseCreated = original._phaseCreated;
      _phaseDemolished = original._phaseDemolished;
      _pinned = original._pinned;
      _propertySets = original._propertySets;
      _topLevel = original._topLevel;
      _validationSuppressions = original._validationSuppressions;
    }

    /// <summary>
    /// Equals compares this contract first, so an ElevatorInstance never equals a different record
    /// type built on the same base, even when the shared base members match.
    /// </summary>
    protected override global::System.Type EqualityContract => typeof(ElevatorInstance);

    /// <summary>
    /// A required member must be set in every object initializer. System.Text.Json also fails
    /// deserialization when a required member's key is missing from the input.
    /// </summary>
    [JsonPropertyName ("base_level")]
    public required Level BaseLevel
    {
      get => _baseLevel;
      init => _baseLevel = value;
    }

    /// <summary>
    /// WhenWritingNull only leaves this key out when the value is null. A key that is present but
    /// holds a default value is still written.
    /// </summary>
    [JsonPropertyName ("cab_depth")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length CabDepth
    {
      get => _cabDepth;
      init => _cabDepth = value;
    }

    [JsonPropertyName ("cab_width")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length CabWidth
    {
      get => _cabWidth;
      init => _cabWidth = value;
    }

    /// <summary>
    /// Stays null when capacity_kg is absent from the input. Because of WhenWritingNull, an unknown
    /// capacity is then left out of the output, not written as null.
    /// </summary>
    [JsonPropertyName ("capacity_kg")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? CapacityKg
    {
      get => _capacityKg;
      init => _capacityKg = value;
    }

    [JsonPropertyName ("elevator_kind")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ElevatorInstanceElevatorKind? ElevatorKind
    {
      get => _elevatorKind;
      init => _elevatorKind = value;
    }

    [JsonPropertyName ("family_type")]
    public required ElevatorType FamilyType
    {
      get => _familyType;
      init => _familyType = value;
    }

    [JsonPropertyName ("family_type_provenance")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TypeProvenance? FamilyTypeProvenance
    {
      get => _familyTypeProvenance;
      init => _familyTypeProvenance = value;
    }

    [JsonPropertyName ("family_type_source")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string FamilyTypeSource
    {
      get => _familyTypeSource;
      init => _familyTypeSource = value;
    }

    [JsonPropertyName ("ifc_global_id")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string IfcGlobalId
    {
      get => _ifcGlobalId;
      init => _ifcGlobalId = value;
    }

    [JsonPropertyName ("lod")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Lod? Lod
    {
      get => _lod;
      init => _lod = value;
    }

    [JsonPropertyName ("mesh")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Mesh Mesh
    {
      get => _mesh;
      init => _mesh = value;
    }

    /// <summary>
    /// The JSON key is all lowercase, fennora_element_uid, while the C# name keeps its internal
    /// capitals. Only the attribute decides the wire name.
    /// </summary>
    [JsonPropertyName ("fennora_element_uid")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string FennoRaElementUid
    {
      get => _fennoRaElementUid;
      init => _fennoRaElementUid = value;
    }

    [JsonPropertyName ("name")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Name
    {
      get => _name;
      init => _name = value;
    }

    [JsonPropertyName ("origin")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PlacementPoint Origin
    {
      get => _origin;
      init => _origin = value;
    }

    [JsonPropertyName ("phase_created")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string PhaseCreated
    {
      get => _phaseCreated;
      init => _phaseCreated = value;
    }

    [JsonPropertyName ("phase_demolished")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string PhaseDemolished
    {
      get => _phaseDemolished;
      init => _phaseDemolished = value;
    }

    [JsonPropertyName ("pinned")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Pinned
    {
      get => _pinned;
      init => _pinned = value;
    }

    [JsonPropertyName ("property_sets")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyDictionary<string, JsonElement>> PropertySets
    {
      get => _propertySets;
      init => _propertySets = value;
    }

    [JsonPropertyName ("top_level")]
    public required Level TopLevel
    {
      get => _topLevel;
      init => _topLevel = value;
    }

    [JsonPropertyName ("validation_suppressions")]
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
    public global::System.Collections.Generic.IReadOnlyList<ValidationSuppression> ValidationSuppressions
    {
      get => _validationSuppressions;
      init => _validationSuppressions = value;
    }

    /// <inheritdoc/>
    public override string ToString ()
    {
      // The output has the form ElevatorInstance { BaseLevel = …, … }. The space before the
      // closing brace is added only when PrintMembers reports that it wrote something.
      global::System.Text.StringBuilder stringBuilder = new global::System.Text.StringBuilder ();
      stringBuilder.Append ("ElevatorInstance");
      stringBuilder.Append (" { ");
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
      // base.PrintMembers returns true only if it appended its own members, so the comma separator
      // goes in only between the base text and this type's text.
      if (base.PrintMembers (builder))
      {
        builder.Append (", ");
      }

      builder.Append ("BaseLevel = ");
      // The cast to object selects the Append(object) overload, which appends the value's ToString
      // result and nothing when the value is null.
      builder.Append ((object)BaseLevel);
      builder.Append (", CabDepth = ");
      builder.Append ((object)CabDepth);
      builder.Append (", CabWidth = ");
      builder.Append ((object)CabWidth);
      builder.Append (", CapacityKg = ");
      // Nullable<T>.ToString gives an empty string when there is no value, so a missing capacity
      // prints as "CapacityKg = ," with nothing after the equals sign.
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
      // The dictionary is printed through its own ToString, which for the standard collection
      // classes is the type name rather than the entries.
      builder.Append ((object)PropertySets);
      builder.Append (", TopLevel = ");
      builder.Append ((object)TopLevel);
      builder.Append (", ValidationSuppressions = ");
      builder.Append ((object)ValidationSuppressions);
      // Returns true unconditionally, because this type always appends its members.
      return true;
    }

    /// <inheritdoc/>
    public override int GetHashCode ()
    {
      // The hash folds each field in turn as h = h * -1521134295 + fieldHash, in the same order
      // Equals uses. For example, a base hash of 1 and a BaseLevel hash of 2 give 1 * -1521134295
      // + 2 = -1521134293. A null field contributes 0. In the default unchecked context the
      // multiplications wrap on overflow instead of throwing.
      return (((((((((((((((((((base.GetHashCode () * -1521134295 + EqualityComparer<Level>.Default.GetHashCode (_baseLevel)) * -1521134295 + EqualityComparer<Length>.Default.GetHashCode (_cabDepth)) * -1521134295 + EqualityComparer<Length>.Default.GetHashCode (_cabWidth)) * -1521134295 + EqualityComparer<long?>.Default.GetHashCode (_capacityKg)) * -1521134295 + EqualityComparer<ElevatorInstanceElevatorKind?>.Default.GetHashCode (_elevatorKind)) * -1521134295 + EqualityComparer<ElevatorType>.Default.GetHashCode (_familyType)) * -1521134295 + EqualityComparer<TypeProvenance?>.Default.GetHashCode (_familyTypeProvenance)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode (_familyTypeSource)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode (_ifcGlobalId)) * -1521134295 + EqualityComparer<Lod?>.Default.GetHashCode (_lod)) * -1521134295 + EqualityComparer<Mesh>.Default.GetHashCode (_mesh)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode (_fennoRaElementUid)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode (_name)) * -1521134295 + EqualityComparer<PlacementPoint>.Default.GetHashCode (_origin)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode (_phaseCreated)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode (_phaseDemolished)) * -1521134295 + EqualityComparer<bool?>.Default.GetHashCode (_pinned)) * -1521134295 + EqualityComparer<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyDictionary<string, JsonElement>>>.Default.GetHashCode (_propertySets)) * -1521134295 + EqualityComparer<Level>.Default.GetHashCode (_topLevel)) * -1521134295 + EqualityComparer<global::System.Collections.Generic.IReadOnlyList<ValidationSuppression>>.Default.GetHashCode (_validationSuppressions);
    }

    /// <inheritdoc/>
    public bool Equals (ElevatorInstance? other)
    {
      // The reference check returns early for the same instance. The other! dereference depends on
      // base.Equals having already returned false for a null argument, as a record's equality
      // does. The && chain stops at the first field that differs, so the cheap base comparison
      // runs first.
      return (object)this == other || (base.Equals (other) && EqualityComparer<Level>.Default.Equals (_baseLevel, other!._baseLevel) && EqualityComparer<Length>.Default.Equals (_cabDepth, other._cabDepth) && EqualityComparer<Length>.Default.Equals (_cabWidth, other._cabWidth) && EqualityComparer<long?>.Default.Equals (_capacityKg, other._capacityKg) && EqualityComparer<ElevatorInstanceElevatorKind?>.Default.Equals (_elevatorKind, other._elevatorKind) && EqualityComparer<ElevatorType>.Default.Equals (_familyType, other._familyType) && EqualityComparer<TypeProvenance?>.Default.Equals (_familyTypeProvenance, other._familyTypeProvenance) && EqualityComparer<string>.Default.Equals (_familyTypeSource, other._familyTypeSource) && EqualityComparer<string>.Default.Equals (_ifcGlobalId, other._ifcGlobalId) && EqualityComparer<Lod?>.Default.Equals (_lod, other._lod) && EqualityComparer<Mesh>.Default.Equals (_mesh, other._mesh) && EqualityComparer<string>.Default.Equals (_fennoRaElementUid, other._fennoRaElementUid) && EqualityComparer<string>.Default.Equals (_name, other._name) && EqualityComparer<PlacementPoint>.Default.Equals (_origin, other._origin) && EqualityComparer<string>.Default.Equals (_phaseCreated, other._phaseCreated) && EqualityComparer<string>.Default.Equals (_phaseDemolished, other._phaseDemolished) && EqualityComparer<bool?>.Default.Equals (_pinned, other._pinned) && EqualityComparer<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyDictionary<string, JsonElement>>>.Default.Equals (_propertySets, other._propertySets) && EqualityComparer<Level>.Default.Equals (_topLevel, other._topLevel) && EqualityComparer<global::System.Collections.Generic.IReadOnlyList<ValidationSuppression>>.Default.Equals (_validationSuppressions, other._validationSuppressions));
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
      // The discards mark parameters that the conversion does not need.
      _ = typeToConvert;
      _ = options;
      // Matching is exact and case-sensitive, so "Passenger" or " passenger" reaches the last arm
      // and is rejected through WireJson.NoMember, with the type name and the offending text.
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
      // Uses the same five strings Read accepts, so every named kind round-trips. A value outside
      // the five named members, such as an integer cast to the enum, throws
      // ArgumentOutOfRangeException carrying that value, and nothing is written.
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
