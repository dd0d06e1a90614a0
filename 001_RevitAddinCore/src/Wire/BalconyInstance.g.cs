#nullable enable

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire
{
	public sealed record BalconyInstance : WireEntityData, IHasIfcGlobalId, IHasPhaseCreated, IHasPhaseDemolished, IHasPinned
	{
		[JsonPropertyName("abutting_wall_id")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public string? AbuttingWallId { get; init; }

		[JsonPropertyName("access_door_id")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public string? AccessDoorId { get; init; }

		[JsonPropertyName("building_edge")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public Line? BuildingEdge { get; init; }

		[JsonPropertyName("depth")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public Length? Depth { get; init; }

		[JsonPropertyName("family_type")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public FamilyType? FamilyType { get; init; }

		[JsonPropertyName("family_type_provenance")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public TypeProvenance? FamilyTypeProvenance { get; init; }

		[JsonPropertyName("family_type_source")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public string? FamilyTypeSource { get; init; }

		[JsonPropertyName("ifc_global_id")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public string? IfcGlobalId { get; init; }

		[JsonPropertyName("level")]
		public required Level Level { get; init; }

		[JsonPropertyName("lod")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public Lod? Lod { get; init; }

		[JsonPropertyName("fennora_element_uid")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public string? FennoRaElementUid { get; init; }

		[JsonPropertyName("name")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public string? Name { get; init; }

		[JsonPropertyName("phase_created")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public string? PhaseCreated { get; init; }

		[JsonPropertyName("phase_demolished")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public string? PhaseDemolished { get; init; }

		[JsonPropertyName("pinned")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public bool? Pinned { get; init; }

		[JsonPropertyName("property_sets")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public IReadOnlyDictionary<string, IReadOnlyDictionary<string, System.Text.Json.JsonElement>>? PropertySets { get; init; }

		[JsonPropertyName("rail_height")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public Length? RailHeight { get; init; }

		[JsonPropertyName("rails")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public IReadOnlyList<RailingInstance>? Rails { get; init; }

		[JsonPropertyName("slab")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public FloorInstance? Slab { get; init; }

		[JsonPropertyName("slab_thickness")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public Length? SlabThickness { get; init; }

		[JsonPropertyName("validation_suppressions")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public IReadOnlyList<ValidationSuppression>? ValidationSuppressions { get; init; }

		[JsonPropertyName("width")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public Length? Width { get; init; }

        public override string ToString()
        {
            var builder = new System.Text.StringBuilder();
            builder.Append("BalconyInstance");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }

        protected override bool PrintMembers(System.Text.StringBuilder builder)
        {
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }

            builder.Append("AbuttingWallId = ");
            builder.Append((object?) AbuttingWallId);
            builder.Append(", AccessDoorId = ");
            builder.Append((object?) AccessDoorId);
            builder.Append(", BuildingEdge = ");
            builder.Append((object?) BuildingEdge);
            builder.Append(", Depth = ");
            builder.Append((object?) Depth);
            builder.Append(", FamilyType = ");
            builder.Append((object?) FamilyType);
            builder.Append(", FamilyTypeProvenance = ");
            builder.Append(FamilyTypeProvenance.ToString());
            builder.Append(", FamilyTypeSource = ");
            builder.Append((object?) FamilyTypeSource);
            builder.Append(", IfcGlobalId = ");
            builder.Append((object?) IfcGlobalId);
            builder.Append(", Level = ");
            builder.Append((object?) Level);
            builder.Append(", Lod = ");
            builder.Append(Lod.ToString());
            builder.Append(", FennoRaElementUid = ");
            builder.Append((object?) FennoRaElementUid);
            builder.Append(", Name = ");
            builder.Append((object?) Name);
            builder.Append(", PhaseCreated = ");
            builder.Append((object?) PhaseCreated);
            builder.Append(", PhaseDemolished = ");
            builder.Append((object?) PhaseDemolished);
            builder.Append(", Pinned = ");
            builder.Append(Pinned.ToString());
            builder.Append(", PropertySets = ");
            builder.Append((object?) PropertySets);
            builder.Append(", RailHeight = ");
            builder.Append((object?) RailHeight);
            builder.Append(", Rails = ");
            builder.Append((object?) Rails);
            builder.Append(", Slab = ");
            builder.Append((object?) Slab);
            builder.Append(", SlabThickness = ");
            builder.Append((object?) SlabThickness);
            builder.Append(", ValidationSuppressions = ");
            builder.Append((object?) ValidationSuppressions);
            builder.Append(", Width = ");
            builder.Append((object?) Width);
            return true;
        }

        public override int GetHashCode() =>
            (((((((((((((((((((((base.GetHashCode() * -1521134295 +
                System.Collections.Generic.EqualityComparer<string?>.Default.GetHashCode(AbuttingWallId)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<string?>.Default.GetHashCode(AccessDoorId)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<Line?>.Default.GetHashCode(BuildingEdge)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<Length?>.Default.GetHashCode(Depth)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<FamilyType?>.Default.GetHashCode(FamilyType)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<TypeProvenance?>.Default.GetHashCode(FamilyTypeProvenance)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<string?>.Default.GetHashCode(FamilyTypeSource)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<string?>.Default.GetHashCode(IfcGlobalId)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<Level>.Default.GetHashCode(Level)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<Lod?>.Default.GetHashCode(Lod)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<string?>.Default.GetHashCode(FennoRaElementUid)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<string?>.Default.GetHashCode(Name)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<string?>.Default.GetHashCode(PhaseCreated)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<string?>.Default.GetHashCode(PhaseDemolished)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<bool?>.Default.GetHashCode(Pinned)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<IReadOnlyDictionary<string, IReadOnlyDictionary<string, System.Text.Json.JsonElement>>?>.Default.GetHashCode(PropertySets)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<Length?>.Default.GetHashCode(RailHeight)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<IReadOnlyList<RailingInstance>?>.Default.GetHashCode(Rails)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<FloorInstance?>.Default.GetHashCode(Slab)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<Length?>.Default.GetHashCode(SlabThickness)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<IReadOnlyList<ValidationSuppression>?>.Default.GetHashCode(ValidationSuppressions)) * -1521134295 +
                System.Collections.Generic.EqualityComparer<Length?>.Default.GetHashCode(Width);

        public bool Equals(BalconyInstance? other) =>
            ReferenceEquals(this, other) ||
            base.Equals((WireEntityData?) other) &&
            System.Collections.Generic.EqualityComparer<string?>.Default.Equals(AbuttingWallId, other!.AbuttingWallId) &&
            System.Collections.Generic.EqualityComparer<string?>.Default.Equals(AccessDoorId, other.AccessDoorId) &&
            System.Collections.Generic.EqualityComparer<Line?>.Default.Equals(BuildingEdge, other.BuildingEdge) &&
            System.Collections.Generic.EqualityComparer<Length?>.Default.Equals(Depth, other.Depth) &&
            System.Collections.Generic.EqualityComparer<FamilyType?>.Default.Equals(FamilyType, other.FamilyType) &&
            System.Collections.Generic.EqualityComparer<TypeProvenance?>.Default.Equals(FamilyTypeProvenance, other.FamilyTypeProvenance) &&
            System.Collections.Generic.EqualityComparer<string?>.Default.Equals(FamilyTypeSource, other.FamilyTypeSource) &&
            System.Collections.Generic.EqualityComparer<string?>.Default.Equals(IfcGlobalId, other.IfcGlobalId) &&
            System.Collections.Generic.EqualityComparer<Level>.Default.Equals(Level, other.Level) &&
            System.Collections.Generic.EqualityComparer<Lod?>.Default.Equals(Lod, other.Lod) &&
            System.Collections.Generic.EqualityComparer<string?>.Default.Equals(FennoRaElementUid, other.FennoRaElementUid) &&
            System.Collections.Generic.EqualityComparer<string?>.Default.Equals(Name, other.Name) &&
            System.Collections.Generic.EqualityComparer<string?>.Default.Equals(PhaseCreated, other.PhaseCreated) &&
            System.Collections.Generic.EqualityComparer<string?>.Default.Equals(PhaseDemolished, other.PhaseDemolished) &&
            System.Collections.Generic.EqualityComparer<bool?>.Default.Equals(Pinned, other.Pinned) &&
            System.Collections.Generic.EqualityComparer<IReadOnlyDictionary<string, IReadOnlyDictionary<string, System.Text.Json.JsonElement>>?>.Default.Equals(PropertySets, other.PropertySets) &&
            System.Collections.Generic.EqualityComparer<Length?>.Default.Equals(RailHeight, other.RailHeight) &&
            System.Collections.Generic.EqualityComparer<IReadOnlyList<RailingInstance>?>.Default.Equals(Rails, other.Rails) &&
            System.Collections.Generic.EqualityComparer<FloorInstance?>.Default.Equals(Slab, other.Slab) &&
            System.Collections.Generic.EqualityComparer<Length?>.Default.Equals(SlabThickness, other.SlabThickness) &&
            System.Collections.Generic.EqualityComparer<IReadOnlyList<ValidationSuppression>?>.Default.Equals(ValidationSuppressions, other.ValidationSuppressions) &&
            System.Collections.Generic.EqualityComparer<Length?>.Default.Equals(Width, other.Width);

        [SetsRequiredMembers]
        private BalconyInstance(BalconyInstance original) : base((WireEntityData) original)
        {
            AbuttingWallId = original.AbuttingWallId;
            AccessDoorId = original.AccessDoorId;
            BuildingEdge = original.BuildingEdge;
            Depth = original.Depth;
            FamilyType = original.FamilyType;
            FamilyTypeProvenance = original.FamilyTypeProvenance;
            FamilyTypeSource = original.FamilyTypeSource;
            IfcGlobalId = original.IfcGlobalId;
            Level = original.Level;
            Lod = original.Lod;
            FennoRaElementUid = original.FennoRaElementUid;
            Name = original.Name;
            PhaseCreated = original.PhaseCreated;
            PhaseDemolished = original.PhaseDemolished;
            Pinned = original.Pinned;
            PropertySets = original.PropertySets;
            RailHeight = original.RailHeight;
            Rails = original.Rails;
            Slab = original.Slab;
            SlabThickness = original.SlabThickness;
            ValidationSuppressions = original.ValidationSuppressions;
            Width = original.Width;
        }

        public BalconyInstance()
        {
        }
	}
}
