/*
 * Turns a kind string and a set of HeldFields flags into the field names those flags cover for
 * that kind. A static table lists, per kind, each flag beside the names it maps to. Of first
 * rejects unknown kinds and flags that LastWriteRecord.HoldableBy does not allow for the kind. It
 * then unions the names of every held flag and adds the kind's fire-rating name from
 * FireRatingReverseRead. It throws if a held flag is still backed by neither source; nothing is
 * kept between calls.
 */
using System.Collections.Generic;

namespace RevitAddin.Core;

public static class HeldReadFields
{
    /// <summary>
    /// Shared rows for the pipe, cable_tray and conduit kinds, which reuse this array as it is,
    /// while duct spreads it into a new array and appends Stamps. One flag can expand to several
    /// names, as Section does to diameter, width and height.
    /// </summary>
    private static readonly (HeldFields Field, string[] Names)[] MepRunFields =
    [
        (HeldFields.LocationCurve, ["location_line"]),
        (HeldFields.Level, ["level"]),
        (HeldFields.Type, ["family_type"]),
        (HeldFields.Section, ["diameter", "width", "height"]),
        (HeldFields.Insulation, ["insulation_thickness", "lining_thickness"]),
    ];

    /// <summary>
    /// Keyed with an ordinal comparer, so kind lookup is exact and case-sensitive: "Wall" finds no
    /// entry, and Of throws ArgumentException for it unless the held flags are None.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (HeldFields Field, string[] Names)[]> Fields =
        new Dictionary<string, (HeldFields, string[])[]>(System.StringComparer.Ordinal)
        {
            // A row with an empty name array, such as StructuralUsage here, still marks its flag
            // as backed so Of accepts it, but it adds no names. Several flags may share a name, as
            // Position and Height both give "location" for family, and the result set keeps that
            // name once.
            ["wall"] =
            [
                (HeldFields.BaseLevel, ["base_level"]),
                (HeldFields.TopLevel, ["top_level"]),
                (HeldFields.Height, ["unconnected_height"]),
                (HeldFields.TopOffset, ["top_offset"]),
                (HeldFields.BaseOffset, ["base_offset"]),
                (HeldFields.LocationLine, ["location_line_reference"]),
                (HeldFields.LocationCurve, ["location_line"]),
                (HeldFields.StructuralUsage, []),
            ],
            ["room"] =
            [
                (HeldFields.RoomNumber, ["number"])
            ],
            ["floor"] =
            [
                (HeldFields.Level, ["level"])
            ],
            ["covering"] =
            [
                (HeldFields.Level, ["level"]),
                (HeldFields.Host, ["host_id"])
            ],
            ["ceiling"] =
            [
                (HeldFields.Sketch, ["boundary"]),
                (HeldFields.Level, ["level"]),
                (HeldFields.HeightOffset, ["height_above_level"]),
                (HeldFields.Type, ["family_type", "family_type_structure"])
            ],
            ["roof"] =
            [
                (HeldFields.Sketch, ["boundary"]),
                (HeldFields.Level, ["level"]),
                (HeldFields.Type, ["family_type", "family_type_structure", "family_type_sloped_glazing"]),
                (HeldFields.PlateOffsets, ["plate_offset_from_base"]),
                (HeldFields.EdgeSlopes, ["rise_run"]),
                (HeldFields.GridOverrides, ["grid_overrides"])
            ],
            ["window_well"] =
            [
                (HeldFields.Sketch, ["boundary"]),
                (HeldFields.Level, ["level"]),
                (HeldFields.HeightOffset, ["origin.z"])
            ],
            ["column"] =
            [
                (HeldFields.Position, ["location"]),
                (HeldFields.Rotation, ["rotation"]),
                (HeldFields.BaseLevel, ["base_level"]),
                (HeldFields.TopLevel, ["top_level"]),
                (HeldFields.StructuralMaterial, [])
            ],
            ["family"] =
            [
                (HeldFields.Position, ["location"]),
                (HeldFields.Height, ["location"]),
                (HeldFields.Rotation, ["rotation"]),
                (HeldFields.Level, ["level"]),
                (HeldFields.Mirrored, ["mirrored"]),
                (HeldFields.Stamps, []),
                (HeldFields.InstanceParameters, []),
                (HeldFields.Host, ["host_id"]),
                (HeldFields.LocationCurve, [])
            ],
            ["footing"] =
            [
                (HeldFields.Position, ["location"]),
                (HeldFields.Height, ["location"]),
                (HeldFields.Level, ["level"]),
                (HeldFields.Host, ["wall_id"]),
                (HeldFields.Type, ["family_type", "width", "depth"])
            ],
            ["elevator"] =
            [
                (HeldFields.Position, ["origin"]),
                (HeldFields.Height, ["origin"]),
                (HeldFields.BaseLevel, ["base_level"])
            ],
            ["beam"] =
            [
                (HeldFields.Level, ["level"]),
                (HeldFields.LocationCurve, ["location_line"]),
                (HeldFields.StructuralMaterial, []),
                (HeldFields.StructuralUsage, ["structural_usage"])
            ],
            ["member"] =
            [
                (HeldFields.Level, ["level"]),
                (HeldFields.LocationCurve, ["location_line"]),
                (HeldFields.StructuralMaterial, []),
                (HeldFields.StructuralUsage, ["structural_usage"])
            ],
            ["curtain_wall"] =
            [
                (HeldFields.LocationCurve, ["location_line"]),
                (HeldFields.BaseLevel, ["base_level"])
            ],
            ["railing"] =
            [
                (HeldFields.LocationCurve, ["path"]),
                (HeldFields.Type, ["family_type", "height"])
            ],
            ["stair"] =
            [
                (HeldFields.Flights, []),
                (HeldFields.FlightIdentities, []),
                (HeldFields.Landings, []),
                (HeldFields.Rails, [])
            ],
            ["room_separator"] =
            [
                (HeldFields.LocationCurve, ["line"])
            ],
            ["grid"] =
            [
                (HeldFields.LocationCurve, ["line"])
            ],
            ["door"] =
            [
                (HeldFields.Level, ["level"]),
                (HeldFields.HandFlip, ["hand_flipped"]),
                (HeldFields.FacingFlip, ["facing_flipped"]),
                (HeldFields.Mark, ["mark"]),
                (HeldFields.Type, ["family_type"])
            ],
            ["window"] =
            [
                (HeldFields.Level, ["level"]),
                (HeldFields.HandFlip, ["hand_flipped"]),
                (HeldFields.Mark, ["mark"]),
                (HeldFields.Type, ["family_type"]),
                (HeldFields.Sill, ["sill_height", "origin"])
            ],
            ["slab_opening"] =
            [
                (HeldFields.Sketch, ["profile"]),
                (HeldFields.Level, []),
                (HeldFields.Extents, [])
            ],
            ["duct"] = [.. MepRunFields, (HeldFields.Stamps, [])],
            ["pipe"] = MepRunFields,
            ["cable_tray"] = MepRunFields,
            ["conduit"] = MepRunFields,
        };

    /// <summary>
    /// Worked example: for kind "wall" and held BaseLevel | Height, if HoldableBy("wall") allows
    /// both, the loop adds "base_level" and "unconnected_height", and those two names are returned.
    /// </summary>
    public static System.Collections.Generic.IReadOnlySet<string> Of(string kind, HeldFields held)
    {
        // Runs before the None shortcut, so a null kind throws even when nothing is held.
        System.ArgumentNullException.ThrowIfNull(kind);

        HashSet<string> names = new(StringComparer.Ordinal);
        // With nothing held, an empty set comes back before the table is consulted, so any
        // non-null kind passes here.
        if (held == HeldFields.None)
        {
            return names;
        }
        // Two rejections share one exception: a kind absent from the table, or any held bit
        // outside what LastWriteRecord.HoldableBy reports for that kind.
        if (!Fields.TryGetValue(kind, out (HeldFields Field, string[] Names)[] entries) ||
            (held & ~LastWriteRecord.HoldableBy(kind)) != 0)
        {
            throw new ArgumentException($"Unsupported held fields {held} for {kind}.", nameof(held));
        }

        // A held leaf must be backed by a field the reverse read knows about.
        HeldFields built = HeldFields.None;
        // built gathers every flag the kind's table lists, held or not, while names grows only for
        // rows whose flag overlaps held.
        foreach ((HeldFields field, string[] fieldNames) in entries)
        {
            built |= field;
            if ((held & field) != 0)
            {
                names.UnionWith(fieldNames);
            }
        }

        // A null name means the kind has no fire-rating field; FireRating then stays out of built,
        // and a held FireRating bit makes the check below throw.
        string fireRating = FireRatingReverseRead.FieldNameFor(kind);
        if (fireRating is not null)
        {
            built |= HeldFields.FireRating;
            if (held.HasFlag(HeldFields.FireRating))
            {
                names.Add(fireRating);
            }
        }

        // Catches flags that HoldableBy permits but neither the table nor the fire-rating lookup
        // covers; the message reports only those leftover bits, held & ~built.
        if ((held & ~built) != 0)
        {
            throw new InvalidOperationException($"No reverse-read mapping for {kind} held fields {held & ~built}.");
        }

        return names;
    }
}
