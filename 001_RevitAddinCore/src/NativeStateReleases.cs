/*
 * Answers yes-or-no questions about a collection of ElementField values, and maps such a
 * collection to parameter name strings. Each predicate returns true when the collection holds at
 * least one field from its own fixed set, so an empty collection gives false everywhere except
 * Rotation with room set. Category, Type, Host, PlacementPoint, Rotation and LocationCurve also
 * defer to NativeClass, so a collection containing Kind makes all of them true. Parameters walks
 * the fields in order, appends each field's name list, and finally adds a head-height name when
 * InsertHead holds. No mutable state is kept, so the methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core
{
	public static class NativeStateReleases
	{
		/// <summary>
		/// True when any field in the set below is present. Host, HandFlip, FacingFlip, Section,
		/// Mark and AuthoredText are not in the set, so a collection holding only those returns
		/// false.
		/// </summary>
		public static bool Geometry(IReadOnlyCollection<ElementField> fields) =>
			fields.Any(field => field is
				ElementField.Sketch or ElementField.Level
				or ElementField.HeightOffset or ElementField.BaseOffset
				or ElementField.Type or ElementField.EdgeSlopes
				or ElementField.Position or ElementField.Height
				or ElementField.Rotation or ElementField.Mirrored
				or ElementField.BaseLevel or ElementField.TopLevel
				or ElementField.TopOffset or ElementField.Kind
				or ElementField.Line or ElementField.UnconnectedHeight
				or ElementField.GridOverrides or ElementField.Sill
				or ElementField.Flights or ElementField.Landings
				or ElementField.Climb or ElementField.Extents
				or ElementField.PlateOffsets);

		/// <summary>
		/// Kind is the single field checked; the predicates that call this one become true whenever
		/// Kind is present.
		/// </summary>
		public static bool NativeClass(IReadOnlyCollection<ElementField> fields) =>
			fields.Contains(ElementField.Kind);

		/// <summary>
		/// Type counts only for walls: {Type} with wall true returns true, and with wall false
		/// returns false. Kind returns true either way.
		/// </summary>
		public static bool Category(IReadOnlyCollection<ElementField> fields, bool wall) =>
			NativeClass(fields) || (wall && fields.Contains(ElementField.Type));

		public static bool Type(IReadOnlyCollection<ElementField> fields) =>
			fields.Contains(ElementField.Type) || NativeClass(fields);

		public static bool Host(IReadOnlyCollection<ElementField> fields) =>
			fields.Contains(ElementField.Host) || NativeClass(fields);

		/// <summary>
		/// Line counts only when profiled is true: {Line} gives false by default and true with
		/// profiled set. Sketch, Position and WallFlip count without the flag.
		/// </summary>
		public static bool WallFlip(
			IReadOnlyCollection<ElementField> fields,
			bool profiled = false) =>
			fields.Contains(ElementField.WallFlip) ||
			fields.Contains(ElementField.Sketch) ||
			fields.Contains(ElementField.Position) ||
			(profiled && fields.Contains(ElementField.Line));

		/// <summary>
		/// Calls WallFlip with profiled left false, then checks Line and Type itself, so {Line} or
		/// {Type} makes this true even though WallFlip alone would say false.
		/// </summary>
		public static bool WallDirection(IReadOnlyCollection<ElementField> fields) =>
			WallFlip(fields) || fields.Contains(ElementField.Line) ||
			fields.Contains(ElementField.Type);

		/// <summary>
		/// Mirrored makes both this and FacingFlip true, while HandFlip alone leaves FacingFlip
		/// false. The Mirrored predicate below is true for any of the three.
		/// </summary>
		public static bool HandFlip(IReadOnlyCollection<ElementField> fields) =>
			fields.Contains(ElementField.HandFlip) ||
			fields.Contains(ElementField.Mirrored);

		public static bool FacingFlip(IReadOnlyCollection<ElementField> fields) =>
			fields.Contains(ElementField.FacingFlip) ||
			fields.Contains(ElementField.Mirrored);

		public static bool Mirrored(IReadOnlyCollection<ElementField> fields) =>
			fields.Contains(ElementField.HandFlip) ||
			fields.Contains(ElementField.FacingFlip) ||
			fields.Contains(ElementField.Mirrored);

		/// <summary>
		/// Sketch counts only when room is true; Host and Kind count in every case.
		/// </summary>
		public static bool PlacementPoint(
			IReadOnlyCollection<ElementField> fields,
			bool room) =>
			fields.Contains(ElementField.Host) ||
			(room && fields.Contains(ElementField.Sketch)) ||
			NativeClass(fields);

		/// <summary>
		/// Unlike the predicates that call NativeClass, this one is not made true by Kind; only
		/// Type, HandFlip or FacingFlip count.
		/// </summary>
		public static bool PlacementPointRoundOff(
			IReadOnlyCollection<ElementField> fields) =>
			fields.Any(field => field is ElementField.Type
				or ElementField.HandFlip or ElementField.FacingFlip);

		public static bool PlanPosition(IReadOnlyCollection<ElementField> fields) =>
			fields.Contains(ElementField.Position);

		/// <summary>
		/// Position counts through PlanPosition, so {Position} is true here as well as there. Level
		/// and the offset, height and sill fields count only here.
		/// </summary>
		public static bool PointHeight(IReadOnlyCollection<ElementField> fields) =>
			PlanPosition(fields) || fields.Any(field => field is
				ElementField.Level or ElementField.HeightOffset
				or ElementField.BaseOffset or ElementField.Height
				or ElementField.BaseLevel or ElementField.Sill);

		/// <summary>
		/// With room true the result is true even for an empty collection. Otherwise Rotation, any
		/// of the three flip fields through Mirrored, Host or Kind make it true.
		/// </summary>
		public static bool Rotation(IReadOnlyCollection<ElementField> fields, bool room) =>
			room ||
			fields.Contains(ElementField.Rotation) ||
			Mirrored(fields) ||
			fields.Contains(ElementField.Host) ||
			NativeClass(fields);

		public static bool LocationCurve(IReadOnlyCollection<ElementField> fields) =>
			fields.Contains(ElementField.Line) ||
			fields.Contains(ElementField.Sketch) ||
			NativeClass(fields);

		/// <summary>
		/// All three conditions must hold: wall is true, then either createdInOperation or one of
		/// the listed level, height or offset fields is present, and LocationCurve is false. Worked
		/// case: wall true with {Level} gives true, but {Level, Line} gives false because Line
		/// makes LocationCurve true. Wall false gives false whatever the fields, and Kind also
		/// gives false through LocationCurve.
		/// </summary>
		public static bool WallEndsAlongItsLine(
			IReadOnlyCollection<ElementField> fields,
			bool wall,
			bool createdInOperation = false) =>
			wall &&
			(createdInOperation || fields.Any(field => field is
				ElementField.Level or ElementField.UnconnectedHeight
				or ElementField.BaseOffset or ElementField.TopLevel
				or ElementField.TopOffset or ElementField.PlateOffsets)) &&
			!LocationCurve(fields);

		/// <summary>
		/// True for Type, Extents, Host or Sill. Parameters calls it once, after all per-field
		/// names, to decide on the head-height name.
		/// </summary>
		public static bool InsertHead(IReadOnlyCollection<ElementField> fields) =>
			fields.Any(field => field is ElementField.Type
				or ElementField.Extents or ElementField.Host
				or ElementField.Sill);

		/// <summary>
		/// Base level and base offset count here; TopLevel and TopOffset do not.
		/// </summary>
		public static bool LocationCurveHeight(IReadOnlyCollection<ElementField> fields) =>
			fields.Any(field => field is ElementField.Level
				or ElementField.BaseOffset or ElementField.BaseLevel);

		/// <summary>
		/// True when Line or Extents is present; DatumViewRows uses it to choose its return shape.
		/// </summary>
		public static bool DatumViewEnds(IReadOnlyCollection<ElementField> fields) =>
			fields.Contains(ElementField.Line) || fields.Contains(ElementField.Extents);

		/// <summary>
		/// Returns the array itself when DatumViewEnds is false. Otherwise it returns a one-entry
		/// dictionary holding that same array under the key rowsOnBothSides. The return type is
		/// object, so callers must handle both shapes.
		/// </summary>
		public static object DatumViewRows<TRow>(
			IReadOnlyCollection<ElementField> fields,
			TRow[] rows) =>
			DatumViewEnds(fields)
				? (object)new Dictionary<string, TRow[]>
				{
					["rowsOnBothSides"] = rows,
				}
				: rows;

		/// <summary>
		/// Shared by BaseLevel and TopLevel in Parameters, so a collection holding both yields
		/// these five names twice.
		/// </summary>
		static readonly string[] StairClimbDerivedFromLevels =
		{
			"STAIRS_DESIRED_NUMBER_OF_RISERS",
			"STAIRS_RUN_TOP_ELEVATION",
			"STAIRS_RUN_BOTTOM_ELEVATION",
			"STAIRS_RUN_HEIGHT",
			"STAIRS_LANDING_BASE_ELEVATION",
		};

		/// <summary>
		/// Appended for both Line and Level in Parameters.
		/// </summary>
		static readonly string[] MepRunHeights =
		{
			"RBS_START_LEVEL_PARAM",
			"RBS_START_OFFSET_PARAM",
			"RBS_END_OFFSET_PARAM",
			"RBS_OFFSET_PARAM",
		};

		/// <summary>
		/// Appended for Type, Line, Section and Level, and used as the whole list for Insulation.
		/// AddRange copies the elements, so the returned list does not alias this array.
		/// </summary>
		static readonly string[] MepRunElevations =
		{
			"MEP_LOWER_BOTTOM_ELEVATION",
			"MEP_LOWER_BOTTOM_ELEVATION_INCLUDE_INSULATION",
			"MEP_LOWER_CENTERLINE_ELEVATION",
			"MEP_LOWER_TOP_ELEVATION",
			"MEP_LOWER_TOP_ELEVATION_INCLUDE_INSULATION",
			"MEP_UPPER_BOTTOM_ELEVATION",
			"MEP_UPPER_BOTTOM_ELEVATION_INCLUDE_INSULATION",
			"MEP_UPPER_CENTERLINE_ELEVATION",
			"MEP_UPPER_TOP_ELEVATION",
			"MEP_UPPER_TOP_ELEVATION_INCLUDE_INSULATION",
			"MEP_PIPE_LOWER_INVERT_ELEVATION",
			"MEP_PIPE_UPPER_INVERT_ELEVATION",
			"RBS_PIPE_BOTTOM_ELEVATION",
			"RBS_PIPE_TOP_ELEVATION",
			"RBS_PIPE_INVERT_ELEVATION",
			"RBS_DUCT_BOTTOM_ELEVATION",
			"RBS_DUCT_TOP_ELEVATION",
			"RBS_CTC_BOTTOM_ELEVATION",
			"RBS_CTC_TOP_ELEVATION",
		};

		/// <summary>
		/// Fields with no case, such as Host, Mirrored or Rotation, add nothing. Duplicates are
		/// kept: {Type, StructuralMaterial} yields STRUCTURAL_MATERIAL_PARAM twice, and {Type,
		/// Line} yields the MEP elevation names twice. An empty collection returns an empty list.
		/// </summary>
		public static IReadOnlyList<string> Parameters(
			IReadOnlyCollection<ElementField> fields)
		{
			// Null is rejected here, before the loop or InsertHead touch the collection.
			ArgumentNullException.ThrowIfNull(fields);
			var names = new List<string>();
			// Each switch arm yields an array or list of names, which AddRange copies onto the end
			// of names in field order.
			foreach (var field in fields)
				names.AddRange(field switch
				{
					ElementField.Type => new List<string>
					{
						"RBS_PIPE_SEGMENT_PARAM",
						"ELEM_TYPE_PARAM",
						"ELEM_FAMILY_PARAM",
						"ELEM_FAMILY_AND_TYPE_PARAM",
						"SYMBOL_ID_PARAM",
						"FAMILY_WIDTH_PARAM", "FAMILY_HEIGHT_PARAM",
						"STRUCTURAL_SECTION_COMMON_WIDTH",
						"STRUCTURAL_SECTION_COMMON_HEIGHT",
						"DOOR_WIDTH", "DOOR_HEIGHT", "WINDOW_WIDTH", "WINDOW_HEIGHT",
						"STRUCTURAL_MATERIAL_PARAM",
					}.Concat(MepRunElevations).ToArray(),
					ElementField.StructuralMaterial =>
						new[] { "STRUCTURAL_MATERIAL_PARAM" },
					ElementField.StructuralUsage =>
						new[] { "INSTANCE_STRUCT_USAGE_PARAM" },
					ElementField.WallAssemblySource =>
						new[] { "IFC_EXPORT_ELEMENT_AS" },
					ElementField.Mark => new[] { "ALL_MODEL_MARK" },
					ElementField.Phases =>
						new[] { "PHASE_CREATED", "PHASE_DEMOLISHED" },
					ElementField.Stamps =>
						new[] { "WALL_STRUCTURAL_SIGNIFICANT" },
					ElementField.Line => new List<string>
					{
						"WALL_KEY_REF_PARAM",
						"STRUCTURAL_BEAM_END0_ELEVATION",
						"STRUCTURAL_BEAM_END1_ELEVATION",
					}.Concat(MepRunHeights).Concat(MepRunElevations)
						.Append("RBS_PIPE_SLOPE").Append("RBS_DUCT_SLOPE")
						.ToArray(),
					ElementField.Section => new List<string>
					{
						"RBS_PIPE_SEGMENT_PARAM",
						"RBS_PIPE_DIAMETER_PARAM",
						"RBS_CURVE_DIAMETER_PARAM",
						"RBS_CURVE_WIDTH_PARAM",
						"RBS_CURVE_HEIGHT_PARAM",
						"RBS_CABLETRAY_WIDTH_PARAM",
						"RBS_CABLETRAY_HEIGHT_PARAM",
						"RBS_CONDUIT_DIAMETER_PARAM",
					}.Concat(MepRunElevations).ToArray(),
					ElementField.Insulation => MepRunElevations,
					ElementField.AuthoredText => new[]
					{
						"ROOM_NAME", "ROOM_NUMBER", "ROOM_DEPARTMENT",
						"ROOM_FINISH_FLOOR", "ROOM_FINISH_CEILING",
						"ROOM_FINISH_WALL", "ROOM_FINISH_BASE", "ROOM_OCCUPANCY",
					},
					ElementField.Kind => new[]
					{
						"IFC_EXPORT_ELEMENT_AS", "ELEM_TYPE_PARAM",
						"ELEM_FAMILY_PARAM", "ELEM_FAMILY_AND_TYPE_PARAM",
						"SYMBOL_ID_PARAM", "INSTANCE_STRUCT_USAGE_PARAM",
						"Y_JUSTIFICATION", "Z_JUSTIFICATION",
						"YZ_JUSTIFICATION", "Y_OFFSET_VALUE",
						"Z_OFFSET_VALUE", "START_Y_JUSTIFICATION",
						"END_Y_JUSTIFICATION", "START_Z_JUSTIFICATION",
						"END_Z_JUSTIFICATION", "START_Y_OFFSET_VALUE",
						"END_Y_OFFSET_VALUE", "START_Z_OFFSET_VALUE",
						"END_Z_OFFSET_VALUE", "START_EXTENSION",
						"END_EXTENSION",
					},
					ElementField.Level => new List<string>
					{
						"LEVEL_PARAM", "ROOF_BASE_LEVEL_PARAM",
						"FAMILY_LEVEL_PARAM",
						"INSTANCE_REFERENCE_LEVEL_PARAM",
						"INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM",
					}.Concat(MepRunHeights).Concat(MepRunElevations)
						.Append("INSTANCE_ELEVATION_PARAM")
						.Append("INSTANCE_FREE_HOST_OFFSET_PARAM")
						.Append("ROOM_LEVEL_ID")
						.Append("STRUCTURAL_BEAM_END0_ELEVATION")
						.Append("STRUCTURAL_BEAM_END1_ELEVATION")
						.ToArray(),
					ElementField.BaseLevel => new List<string>
					{
						"FAMILY_BASE_LEVEL_PARAM", "WALL_BASE_CONSTRAINT",
						"STAIRS_BASE_LEVEL_PARAM",
						"INSTANCE_ELEVATION_PARAM",
						"FAMILY_LEVEL_PARAM",
						"INSTANCE_REFERENCE_LEVEL_PARAM",
						"SCHEDULE_LEVEL_PARAM", "SCHEDULE_BASE_LEVEL_PARAM",
					}.Concat(StairClimbDerivedFromLevels).ToArray(),
					ElementField.TopLevel => new List<string>
					{
						"FAMILY_TOP_LEVEL_PARAM", "WALL_HEIGHT_TYPE",
						"WALL_TOP_OFFSET", "WALL_USER_HEIGHT_PARAM",
						"STAIRS_TOP_LEVEL_PARAM",
						"SCHEDULE_TOP_LEVEL_PARAM",
					}.Concat(StairClimbDerivedFromLevels).ToArray(),
					ElementField.BaseOffset => new[]
					{
						"FAMILY_BASE_LEVEL_OFFSET_PARAM",
						"WALL_BASE_OFFSET", "ROOF_BASE_OFFSET",
						"ROOF_LEVEL_OFFSET_PARAM", "STAIRS_BASE_OFFSET",
						"FLOOR_HEIGHTABOVELEVEL_PARAM",
						"TOPOSOLID_HEIGHTABOVELEVEL_PARAM",
						"STAIRS_RAILING_HEIGHT_OFFSET",
						"SCHEDULE_BASE_LEVEL_OFFSET_PARAM",
					},
					ElementField.TopOffset => new[]
					{
						"FAMILY_TOP_LEVEL_OFFSET_PARAM", "WALL_TOP_OFFSET",
						"STAIRS_TOP_OFFSET",
						"SCHEDULE_TOP_LEVEL_OFFSET_PARAM",
					},
					ElementField.HeightOffset => new[]
					{
						"CEILING_HEIGHTABOVELEVEL_PARAM",
						"FLOOR_HEIGHTABOVELEVEL_PARAM",
					},
					ElementField.PlateOffsets =>
						new[] { "ROOF_CURVE_HEIGHT_OFFSET" },
					ElementField.EdgeSlopes => new[]
					{
						"ROOF_SLOPE", "ROOF_CURVE_IS_SLOPE_DEFINING",
						"ROOF_CURVE_HEIGHT_OFFSET",
					},
					ElementField.Position or ElementField.Height => new[]
					{
						"INSTANCE_ELEVATION_PARAM",
						"INSTANCE_FREE_HOST_OFFSET_PARAM",
						"INSTANCE_SILL_HEIGHT_PARAM",
					},
					ElementField.Sill =>
						new[] { "INSTANCE_SILL_HEIGHT_PARAM" },
					ElementField.UnconnectedHeight => new[]
					{
						"WALL_USER_HEIGHT_PARAM", "WALL_HEIGHT_TYPE",
						"WALL_TOP_OFFSET", "ROOM_UPPER_LEVEL",
						"ROOM_UPPER_OFFSET",
					},
					ElementField.Sketch =>
						new[] { "WALL_USER_HEIGHT_PARAM" },
					ElementField.Extents => new[]
					{
						"WALL_BASE_OFFSET", "WALL_TOP_OFFSET",
						"WALL_USER_HEIGHT_PARAM",
					},
					ElementField.Flights or ElementField.Climb => new[]
					{
						"STAIRS_DESIRED_NUMBER_OF_RISERS",
						"STAIRS_DESIRED_NUM_RISERS",
					},
					_ => Array.Empty<string>(),
				});
			// Checked once for the whole collection, so the head-height name appears at most once,
			// even when Type, Host and Sill are all present.
			if (InsertHead(fields))
				names.Add("INSTANCE_HEAD_HEIGHT_PARAM");
			return names;
		}
	}
}
