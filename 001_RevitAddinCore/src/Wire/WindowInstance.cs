/*
 * Holds one placed window as an immutable record that System.Text.Json maps to and from snake_case
 * keys named by the attributes. Each property reads, and its init accessor stores, a private
 * readonly field. The hand-written equality, hashing and copy members use those fields, not the
 * properties, so a new member must be added in all of these places before comparisons and
 * with-copies see it. Apart from the two required members, every property is left out on write
 * when null, so after a round trip an absent key and an explicit null cannot be told apart.
 * ToString and PrintMembers print the record in the usual record layout, after the base members.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire {
    /// <summary>
    /// Sealed record on top of WireEntityData. Equality, hashing, printing, copying and the
    /// equality contract are all declared explicitly below, so these versions alone decide how two
    /// windows compare, hash, print and copy.
    /// </summary>
    public sealed record WindowInstance : WireEntityData, IHasIfcGlobalId, IHasPhaseCreated,
        IHasPhaseDemolished, IHasPinned {
        /// <summary>
        /// Pattern shared by the optional properties: JsonPropertyName fixes the wire key,
        /// WhenWritingNull drops the key from output when the value is null, and init writes the
        /// readonly field. The value can therefore be set only in an object initializer, a with
        /// expression or deserialization.
        /// </summary>
        [JsonPropertyName("fall_protection")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public FallProtection? FallProtection {
            get => _fallProtection;
            init => _fallProtection = value;
        }

        /// <summary>
        /// Required and without a JsonIgnore condition, so it is always serialized. Callers of the
        /// parameterless constructor must set it, and System.Text.Json rejects a payload that lacks
        /// family_type.
        /// </summary>
        [JsonPropertyName("family_type")]
        public required WindowType FamilyType {
            get => _familyType;
            init => _familyType = value;
        }

        [JsonPropertyName("family_type_provenance")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public TypeProvenance? FamilyTypeProvenance {
            get => _familyTypeProvenance;
            init => _familyTypeProvenance = value;
        }

        [JsonPropertyName("family_type_source")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? FamilyTypeSource {
            get => _familyTypeSource;
            init => _familyTypeSource = value;
        }

        [JsonPropertyName("fire_rating_hours")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? FireRatingHours {
            get => _fireRatingHours;
            init => _fireRatingHours = value;
        }

        [JsonPropertyName("hand_flipped")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? HandFlipped {
            get => _handFlipped;
            init => _handFlipped = value;
        }

        /// <summary>
        /// Like FamilyType, this is required and always serialized, under the key host_id.
        /// </summary>
        [JsonPropertyName("host_id")]
        public required string HostId {
            get => _hostId;
            init => _hostId = value;
        }

        [JsonPropertyName("ifc_global_id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? IfcGlobalId {
            get => _ifcGlobalId;
            init => _ifcGlobalId = value;
        }

        [JsonPropertyName("ifc_opening_global_id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? IfcOpeningGlobalId {
            get => _ifcOpeningGlobalId;
            init => _ifcOpeningGlobalId = value;
        }

        [JsonPropertyName("level")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Level? Level {
            get => _level;
            init => _level = value;
        }

        [JsonPropertyName("lod")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Lod? Lod {
            get => _lod;
            init => _lod = value;
        }

        [JsonPropertyName("mark")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Mark {
            get => _mark;
            init => _mark = value;
        }

        [JsonPropertyName("mesh")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Mesh? Mesh {
            get => _mesh;
            init => _mesh = value;
        }

        /// <summary>
        /// The wire key is fennora_element_uid, all lower case, while the property keeps its own
        /// capitalization; only the attribute links the two.
        /// </summary>
        [JsonPropertyName("fennora_element_uid")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? FennoRaElementUid {
            get => _fennoRaElementUid;
            init => _fennoRaElementUid = value;
        }

        [JsonPropertyName("name")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Name {
            get => _name;
            init => _name = value;
        }

        [JsonPropertyName("origin")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public PlacementPoint? Origin {
            get => _origin;
            init => _origin = value;
        }

        [JsonPropertyName("phase_created")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? PhaseCreated {
            get => _phaseCreated;
            init => _phaseCreated = value;
        }

        [JsonPropertyName("phase_demolished")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? PhaseDemolished {
            get => _phaseDemolished;
            init => _phaseDemolished = value;
        }

        [JsonPropertyName("pinned")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? Pinned {
            get => _pinned;
            init => _pinned = value;
        }

        /// <summary>
        /// Two-level map in which the outer keys each select an inner map, and every inner value
        /// stays an undecoded JsonElement. Any JSON value type can therefore pass through without
        /// this record knowing its shape.
        /// </summary>
        [JsonPropertyName("property_sets")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets {
            get => _propertySets;
            init => _propertySets = value;
        }

        [JsonPropertyName("rotation")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Angle? Rotation {
            get => _rotation;
            init => _rotation = value;
        }

        [JsonPropertyName("sightlines")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Sightlines? Sightlines {
            get => _sightlines;
            init => _sightlines = value;
        }

        [JsonPropertyName("sill_height")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Offset? SillHeight {
            get => _sillHeight;
            init => _sillHeight = value;
        }

        [JsonPropertyName("validation_suppressions")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<ValidationSuppression>? ValidationSuppressions {
            get => _validationSuppressions;
            init => _validationSuppressions = value;
        }

        /// <summary>
        /// Backing fields, in the same order as the properties. Equals, GetHashCode and the copy
        /// constructor walk them in this order; reordering the hash terms would change every hash
        /// value but not equality.
        /// </summary>
        private readonly FallProtection? _fallProtection;
        private readonly WindowType _familyType;
        private readonly TypeProvenance? _familyTypeProvenance;
        private readonly string? _familyTypeSource;
        private readonly double? _fireRatingHours;
        private readonly bool? _handFlipped;
        private readonly string? _hostId;
        private readonly string? _ifcGlobalId;
        private readonly string? _ifcOpeningGlobalId;
        private readonly Level? _level;
        private readonly Lod? _lod;
        private readonly string? _mark;
        private readonly Mesh? _mesh;
        private readonly string? _fennoRaElementUid;
        private readonly string? _name;
        private readonly PlacementPoint? _origin;
        private readonly string? _phaseCreated;
        private readonly string? _phaseDemolished;
        private readonly bool? _pinned;
        private readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? _propertySets;
        private readonly Angle? _rotation;
        private readonly Sightlines? _sightlines;
        private readonly Offset? _sillHeight;
        private readonly IReadOnlyList<ValidationSuppression>? _validationSuppressions;

        /// <summary>
        /// Returns this exact type. If the base Equals follows record rules, it compares both
        /// sides' contracts, so another WireEntityData subtype with matching base fields never
        /// equals a window.
        /// </summary>
        protected override Type EqualityContract => typeof(WindowInstance);

        /// <summary>
        /// Wraps the member list as "WindowInstance { ... }". The space before the closing brace is
        /// added only when PrintMembers reports that it wrote something, which here is always.
        /// </summary>
        public override string ToString() {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("WindowInstance");
            stringBuilder.Append(" { ");
            if (PrintMembers(stringBuilder)) {
                stringBuilder.Append(' ');
            }

            stringBuilder.Append('}');

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Writes the base members first, and a comma only if the base reported output, then this
        /// record's members in declaration order. It returns true unconditionally, so ToString
        /// always adds its trailing space.
        /// </summary>
        protected override bool PrintMembers(StringBuilder builder) {
            if (base.PrintMembers(builder)) {
                builder.Append(", ");
            }

            builder.Append("FallProtection = ");
            builder.Append(FallProtection.ToString());
            builder.Append(", FamilyType = ");
            builder.Append(FamilyType);
            builder.Append(", FamilyTypeProvenance = ");
            builder.Append(FamilyTypeProvenance.ToString());
            builder.Append(", FamilyTypeSource = ");
            builder.Append(FamilyTypeSource);
            builder.Append(", FireRatingHours = ");
            // Nullable<T>.ToString gives an empty string when there is no value, so a missing
            // rating prints as "FireRatingHours = " with nothing after it. StringBuilder.Append
            // likewise adds nothing for a null string or object such as Mark or Mesh.
            builder.Append(FireRatingHours.ToString());
            builder.Append(", HandFlipped = ");
            builder.Append(HandFlipped.ToString());
            builder.Append(", HostId = ");
            builder.Append(HostId);
            builder.Append(", IfcGlobalId = ");
            builder.Append(IfcGlobalId);
            builder.Append(", IfcOpeningGlobalId = ");
            builder.Append(IfcOpeningGlobalId);
            builder.Append(", Level = ");
            builder.Append(Level);
            builder.Append(", Lod = ");
            builder.Append(Lod.ToString());
            builder.Append(", Mark = ");
            builder.Append(Mark);
            builder.Append(", Mesh = ");
            builder.Append(Mesh);
            builder.Append(", FennoRaElementUid = ");
            builder.Append(FennoRaElementUid);
            builder.Append(", Name = ");
            builder.Append(Name);
            builder.Append(", Origin = ");
            builder.Append(Origin);
            builder.Append(", PhaseCreated = ");
            builder.Append(PhaseCreated);
            builder.Append(", PhaseDemolished = ");
            builder.Append(PhaseDemolished);
            builder.Append(", Pinned = ");
            builder.Append(Pinned.ToString());
            builder.Append(", PropertySets = ");
            // Collections print through their own ToString, which for common collection types is
            // the type name rather than the contents.
            builder.Append(PropertySets);
            builder.Append(", Rotation = ");
            builder.Append(Rotation);
            builder.Append(", Sightlines = ");
            builder.Append(Sightlines);
            builder.Append(", SillHeight = ");
            builder.Append(SillHeight);
            builder.Append(", ValidationSuppressions = ");
            builder.Append(ValidationSuppressions);
            return true;
        }

        /// <summary>
        /// Starts from base.GetHashCode(), then for each field multiplies the running value by
        /// -1521134295 and adds that field's default-comparer hash, which is 0 for null. With two
        /// fields the result would be (b * -1521134295 + h1) * -1521134295 + h2. Products beyond
        /// int range wrap in the default unchecked context instead of throwing. Because Equals uses
        /// the same comparers on the same fields, windows that compare equal get equal hashes.
        /// </summary>
        public override int GetHashCode() {
            return (((((((((((((((((((((((base.GetHashCode() * -1521134295 + EqualityComparer<FallProtection?>.Default.GetHashCode(_fallProtection)) * -1521134295 + EqualityComparer<WindowType>.Default.GetHashCode(_familyType)) * -1521134295 + EqualityComparer<TypeProvenance?>.Default.GetHashCode(_familyTypeProvenance)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(_familyTypeSource)) * -1521134295 + EqualityComparer<double?>.Default.GetHashCode(_fireRatingHours)) * -1521134295 + EqualityComparer<bool?>.Default.GetHashCode(_handFlipped)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(_hostId)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(_ifcGlobalId)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(_ifcOpeningGlobalId)) * -1521134295 + EqualityComparer<Level?>.Default.GetHashCode(_level)) * -1521134295 + EqualityComparer<Lod?>.Default.GetHashCode(_lod)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(_mark)) * -1521134295 + EqualityComparer<Mesh?>.Default.GetHashCode(_mesh)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(_fennoRaElementUid)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(_name)) * -1521134295 + EqualityComparer<PlacementPoint?>.Default.GetHashCode(_origin)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(_phaseCreated)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(_phaseDemolished)) * -1521134295 + EqualityComparer<bool?>.Default.GetHashCode(_pinned)) * -1521134295 + EqualityComparer<IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>?>.Default.GetHashCode(_propertySets)) * -1521134295 + EqualityComparer<Angle?>.Default.GetHashCode(_rotation)) * -1521134295 + EqualityComparer<Sightlines?>.Default.GetHashCode(_sightlines)) * -1521134295 + EqualityComparer<Offset?>.Default.GetHashCode(_sillHeight)) * -1521134295 + EqualityComparer<IReadOnlyList<ValidationSuppression>?>.Default.GetHashCode(_validationSuppressions);
        }

        /// <summary>
        /// Returns early on reference identity. Otherwise it relies on base.Equals returning false
        /// for a null other, because the later terms read other's fields; the &amp;&amp; chain
        /// stops at the first field that differs. Collections go through
        /// EqualityComparer&lt;T&gt;.Default, which calls the collection object's own Equals, so
        /// separate List or Dictionary instances with identical contents make two windows unequal.
        /// For FireRatingHours, double.Equals treats NaN as equal to NaN, so two NaN ratings still
        /// match.
        /// </summary>
        public bool Equals(WindowInstance? other) {
            if ((object)this == other) { return true; }

            return base.Equals((WireEntityData)other)
                   && EqualityComparer<FallProtection?>.Default.Equals(_fallProtection, other._fallProtection)
                   && EqualityComparer<WindowType>.Default.Equals(_familyType, other._familyType)
                   && EqualityComparer<TypeProvenance?>.Default.Equals(_familyTypeProvenance, other._familyTypeProvenance)
                   && EqualityComparer<string?>.Default.Equals(_familyTypeSource, other._familyTypeSource)
                   && EqualityComparer<double?>.Default.Equals(_fireRatingHours, other._fireRatingHours)
                   && EqualityComparer<bool?>.Default.Equals(_handFlipped, other._handFlipped)
                   && EqualityComparer<string?>.Default.Equals(_hostId, other._hostId)
                   && EqualityComparer<string?>.Default.Equals(_ifcGlobalId, other._ifcGlobalId)
                   && EqualityComparer<string?>.Default.Equals(_ifcOpeningGlobalId, other._ifcOpeningGlobalId)
                   && EqualityComparer<Level?>.Default.Equals(_level, other._level)
                   && EqualityComparer<Lod?>.Default.Equals(_lod, other._lod)
                   && EqualityComparer<string?>.Default.Equals(_mark, other._mark)
                   && EqualityComparer<Mesh?>.Default.Equals(_mesh, other._mesh)
                   && EqualityComparer<string?>.Default.Equals(_fennoRaElementUid, other._fennoRaElementUid)
                   && EqualityComparer<string?>.Default.Equals(_name, other._name)
                   && EqualityComparer<PlacementPoint?>.Default.Equals(_origin, other._origin)
                   && EqualityComparer<string?>.Default.Equals(_phaseCreated, other._phaseCreated)
                   && EqualityComparer<string?>.Default.Equals(_phaseDemolished, other._phaseDemolished)
                   && EqualityComparer<bool?>.Default.Equals(_pinned, other._pinned)
                   && EqualityComparer<IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>?>.Default.Equals(
                       _propertySets, other._propertySets)
                   && EqualityComparer<Angle?>.Default.Equals(_rotation, other._rotation)
                   && EqualityComparer<Sightlines?>.Default.Equals(_sightlines, other._sightlines)
                   && EqualityComparer<Offset?>.Default.Equals(_sillHeight, other._sillHeight)
                   && EqualityComparer<IReadOnlyList<ValidationSuppression>?>.Default.Equals(_validationSuppressions, other._validationSuppressions);
        }

        /// <summary>
        /// Copy constructor behind with expressions. It copies every field as is, so
        /// reference-typed members such as PropertySets and ValidationSuppressions are shared with
        /// the original, not cloned. SetsRequiredMembers marks FamilyType and HostId as already
        /// set, so the with expression need not repeat them.
        /// </summary>
        [SetsRequiredMembers]
        private WindowInstance(WindowInstance original) : base(original) {
            _fallProtection = original._fallProtection;
            _familyType = original._familyType;
            _familyTypeProvenance = original._familyTypeProvenance;
            _familyTypeSource = original._familyTypeSource;
            _fireRatingHours = original._fireRatingHours;
            _handFlipped = original._handFlipped;
            _hostId = original._hostId;
            _ifcGlobalId = original._ifcGlobalId;
            _ifcOpeningGlobalId = original._ifcOpeningGlobalId;
            _level = original._level;
            _lod = original._lod;
            _mark = original._mark;
            _mesh = original._mesh;
            _fennoRaElementUid = original._fennoRaElementUid;
            _name = original._name;
            _origin = original._origin;
            _phaseCreated = original._phaseCreated;
            _phaseDemolished = original._phaseDemolished;
            _pinned = original._pinned;
            _propertySets = original._propertySets;
            _rotation = original._rotation;
            _sightlines = original._sightlines;
            _sillHeight = original._sillHeight;
            _validationSuppressions = original._validationSuppressions;
        }

        /// <summary>
        /// Used by object initializers and deserialization. It leaves every field at its default,
        /// so FamilyType and HostId get values only through their required init accessors.
        /// </summary>
        public WindowInstance() {
        }
    }
}
