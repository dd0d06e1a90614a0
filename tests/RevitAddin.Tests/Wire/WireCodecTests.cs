/*
 * Round-trips the wire types through System.Text.Json and checks what the converters refuse. The
 * design test wraps each data record in a WireEntity via Entity and serializes a whole
 * ModelSnapshot. It then rebuilds each entity through WireEntityData.Parse and compares both the
 * concrete union member types and the re-serialized JSON. Smaller tests do the same for human edit
 * batches and events. A theory feeds malformed JSON and expects the offending name in the error,
 * and the last test checks how Parse treats the entity type name.
 */
using System.Text.Json;
using RevitAddin.Core.Wire;
using Xunit;

namespace RevitAddin.Tests.Wire;

/// <summary>
/// The wire codec rules the forward and reverse jobs rest on: a design message carrying every
/// member of every union reads back as the same members and writes the same JSON; unknown kinds,
/// ambiguous or unmatched shapes and missing required fields are refused by the converters and
/// by System.Text.Json's required members.
/// </summary>
public class WireCodecTests
{
    private static readonly Level Ground = new() { Name = "L0", Elevation = new Elevation { Value = 0 } };
    private static readonly Level Upper = new() { Name = "L1", Elevation = new Elevation { Value = 3.2 } };
    /// <summary>
    /// Z defaults to 0, so plan points read as P(x, y).
    /// </summary>
    private static Point P(double x, double y, double z = 0) => new() { X = x, Y = y, Z = z };
    private static Length M(double value) => new() { Value = value };
    private static Angle Rad(double value) => new() { Value = value };

    /// <summary>
    /// A quarter circle of radius 2 about the origin, running from (2, 0) to (0, 2); the midpoint
    /// is 2·cos(π/4) ≈ 1.4142 on both axes. The same arc serves beams, separators and railings.
    /// </summary>
    private static Arc QuarterArc() => new()
    {
        Center = P(0, 0), StartPoint = P(2, 0), EndPoint = P(0, 2), Midpoint = P(1.4142, 1.4142),
        Radius = M(2), StartAngle = Rad(0), SweepAngle = Rad(Math.PI / 2),
    };

    /// <summary>
    /// Type is the CLR name, for example BeamInstance, which Parse later dispatches on. Serializing
    /// with the runtime type writes the concrete record's fields, rather than only those of
    /// WireEntityData, the declared type.
    /// </summary>
    private static WireEntity Entity(string name, WireEntityData data) => new()
    {
        Name = name,
        Type = data.GetType().Name,
        Data = JsonSerializer.SerializeToElement(data, data.GetType()),
    };

    /// <summary>
    /// Wraps a profile as a named mullion type so that each profile kind can sit in a mullion slot.
    /// </summary>
    private static CurtainMullionType Mullion(string name, IRectangularProfileOrCircularProfileOrPolygonProfile profile) =>
        new() { Name = name, Profile = profile };

    [Fact]
    public void A_design_with_every_union_member_round_trips()
    {
        // One entity per union member. The four beams pair different location curves, profiles and
        // material forms. The railings cover line, arc, helix and polyline paths. The two curtain
        // wall types fill mullion slots with profiled, empty and corner kinds, and the two stairs
        // use the two separate flight families.
        var entities = new[]
        {
            Entity("beam_line", new BeamInstance
            {
                Level = Ground, LocationLine = new Line { Start = P(0, 0, 3), End = P(6, 0, 3) },
                Profile = new RectangularProfile { Width = 0.2, Depth = 0.4 },
                MaterialRef = new Material { Name = "Steel", Density = 7850 },
            }),
            Entity("beam_arc", new BeamInstance
            {
                Level = Ground, LocationLine = QuarterArc(),
                Profile = new CircularProfile { Radius = 0.15 },
                MaterialRef = new MaterialLayerSet
                {
                    Layers = [new MaterialLayer { Material = new Material { Name = "Glulam" }, Thickness = M(0.3) }],
                },
            }),
            Entity("beam_ellipse", new BeamInstance
            {
                Level = Ground,
                LocationLine = new Ellipse
                {
                    Center = P(0, 0), RadiusX = M(3), RadiusY = M(1), StartAngle = Rad(0), SweepAngle = Rad(Math.PI),
                },
                Profile = new PolygonProfile { Points = [[0, 0], [0.2, 0], [0.1, 0.3]] },
            }),
            Entity("beam_i", new BeamInstance
            {
                Level = Ground, LocationLine = new Line { Start = P(0, 0), End = P(0, 5) },
                Profile = new IShapeProfile { FlangeThickness = 12, FlangeWidth = 150, OverallDepth = 300, WebThickness = 7 },
            }),
            Entity("sep_line", new RoomSeparator { Name = "sep_line", BaseLevel = Ground, Line = new Line { Start = P(0, 0), End = P(4, 0) } }),
            Entity("sep_arc", new RoomSeparator { Name = "sep_arc", BaseLevel = Ground, Line = QuarterArc() }),
            Entity("rail_line", new RailingInstance { Path = new Line { Start = P(0, 0), End = P(3, 0) } }),
            Entity("rail_arc", new RailingInstance { Path = QuarterArc() }),
            Entity("rail_helix", new RailingInstance
            {
                Path = new Helix { Center = P(0, 0), Radius = 1.5, StartAngle = Rad(0), SweepAngle = Rad(2 * Math.PI), StartZ = 0, EndZ = 3.2 },
            }),
            Entity("rail_poly", new RailingInstance { Path = new Polyline { Points = [P(0, 0), P(1, 0), P(1, 1)] } }),
            Entity("cw_type_a", new CurtainWallType
            {
                Name = "cw_type_a",
                VerticalInteriorMullion = Mullion("rect", new RectangularProfile { Width = 0.05, Depth = 0.15 }),
                VerticalBorder1Mullion = Mullion("round", new CircularProfile { Radius = 0.04 }),
                VerticalBorder2Mullion = Mullion("outline", new PolygonProfile { Points = [[0, 0], [0.1, 0], [0.05, 0.1]] }),
                HorizontalInteriorMullion = new NoMullion(),
                HorizontalBorder1Mullion = new LCornerMullion { Name = "l", Leg1 = 0.1, Leg2 = 0.1, Thickness = 0.01 },
                HorizontalBorder2Mullion = new VCornerMullion { Name = "v", Leg1 = 0.1, Leg2 = 0.1, Thickness = 0.01 },
            }),
            Entity("cw_type_b", new CurtainWallType
            {
                Name = "cw_type_b",
                VerticalInteriorMullion = new TrapezoidCornerMullion { Name = "t", CenterWidth = 0.05, Depth = 0.12 },
                VerticalBorder1Mullion = new QuadCornerMullion { Name = "q", Depth1 = 0.1, Depth2 = 0.1 },
            }),
            Entity("stair", new Stair
            {
                BaseLevel = Ground, TopLevel = Upper,
                Flights =
                [
                    new StraightStairFlightWire { BaseLevel = Ground, TopLevel = Upper, RiserCount = 18, TreadDepth = M(0.28), Width = M(1.2), Origin = new PlacementPoint { X = 0, Y = 0 } },
                    new SpiralStairFlightWire { BaseLevel = Ground, TopLevel = Upper, RiserCount = 18, TreadDepth = M(0.28), Width = M(1.0), SweepAngle = Rad(Math.PI) },
                    new WinderStairFlightWire { BaseLevel = Ground, TopLevel = Upper, RiserCount = 18, TreadDepth = M(0.28), Width = M(1.0), TurnAngle = Rad(Math.PI / 2) },
                ],
            }),
            Entity("scissor", new ScissorStair
            {
                StairA = new NestedStair
                {
                    BaseLevel = Ground, TopLevel = Upper,
                    Flights =
                    [
                        new StraightStairFlight { BaseLevel = Ground, TopLevel = Upper, Width = M(1.2), Origin = new PlacementPoint { X = 0, Y = 0 } },
                        new SpiralStairFlight { BaseLevel = Ground, TopLevel = Upper, Width = M(1.0), SweepAngle = Rad(Math.PI) },
                    ],
                },
                StairB = new NestedStair
                {
                    BaseLevel = Ground, TopLevel = Upper,
                    Flights = [new WinderStairFlight { BaseLevel = Ground, TopLevel = Upper, Width = M(1.0), TurnAngle = Rad(Math.PI / 2) }],
                },
            }),
            Entity("well", new WindowWell { Name = "well", DepthBelowSill = M(0.3), Projection = M(0.9), Width = M(1.2) }),
        };
        // Nothing below reads BaseHash.
        var design = new ModelSnapshot { BaseHash = "h1", Entities = entities };

        // The round trip goes through a JSON string, so every converter is exercised in both
        // directions.
        var read = JsonSerializer.Deserialize<ModelSnapshot>(JsonSerializer.Serialize(design))!;

        Assert.Equal(entities.Length, read.Entities.Count);
        var parsed = new Dictionary<string, WireEntityData>();
        for (var i = 0; i < entities.Length; i++)
        {
            // Parse rebuilds the concrete record from the stored type name and the raw JSON
            // element.
            var data = WireEntityData.Parse(read.Entities[i].Type, read.Entities[i].Data);
            Assert.NotNull(data);
            // The member read back writes exactly the JSON it was read from.
            Assert.Equal(entities[i].Data.GetRawText(), JsonSerializer.Serialize(data, data!.GetType()));
            // Entries are keyed by entity name so the checks below can fetch members regardless of
            // order.
            parsed[read.Entities[i].Name!] = data;
        }

        var beams = new[] { "beam_line", "beam_arc", "beam_ellipse", "beam_i" }.Select(n => (BeamInstance)parsed[n]).ToArray();
        // Two beams come back as Line, because beam_i reuses a line so that its point of interest
        // is the I-shape profile.
        Assert.Equal([typeof(Line), typeof(Arc), typeof(Ellipse), typeof(Line)], beams.Select(b => b.LocationLine.GetType()));
        Assert.Equal([typeof(RectangularProfile), typeof(CircularProfile), typeof(PolygonProfile), typeof(IShapeProfile)], beams.Select(b => b.Profile!.GetType()));
        Assert.IsType<Material>(beams[0].MaterialRef);
        Assert.IsType<MaterialLayerSet>(beams[1].MaterialRef);
        Assert.IsType<Line>(((RoomSeparator)parsed["sep_line"]).Line);
        Assert.IsType<Arc>(((RoomSeparator)parsed["sep_arc"]).Line);
        Assert.Equal([typeof(Line), typeof(Arc), typeof(Helix), typeof(Polyline)],
            new[] { "rail_line", "rail_arc", "rail_helix", "rail_poly" }.Select(n => ((RailingInstance)parsed[n]).Path.GetType()));
        var a = (CurtainWallType)parsed["cw_type_a"];
        var b = (CurtainWallType)parsed["cw_type_b"];
        // Only the three vertical mullions of cw_type_a were built with Mullion, so only they are
        // cast to CurtainMullionType to reach the profile.
        Assert.Equal([typeof(RectangularProfile), typeof(CircularProfile), typeof(PolygonProfile)],
            new[] { a.VerticalInteriorMullion, a.VerticalBorder1Mullion, a.VerticalBorder2Mullion }.Select(m => ((CurtainMullionType)m!).Profile.GetType()));
        Assert.IsType<NoMullion>(a.HorizontalInteriorMullion);
        Assert.IsType<LCornerMullion>(a.HorizontalBorder1Mullion);
        Assert.IsType<VCornerMullion>(a.HorizontalBorder2Mullion);
        Assert.IsType<TrapezoidCornerMullion>(b.VerticalInteriorMullion);
        Assert.IsType<QuadCornerMullion>(b.VerticalBorder1Mullion);
        // A Stair's flights read back as the Wire flight types, while a ScissorStair's nested
        // stairs use the plain flight types; each keeps its own family.
        Assert.Equal([typeof(StraightStairFlightWire), typeof(SpiralStairFlightWire), typeof(WinderStairFlightWire)],
            ((Stair)parsed["stair"]).Flights!.Select(f => f.GetType()));
        Assert.Equal([typeof(StraightStairFlight), typeof(SpiralStairFlight), typeof(WinderStairFlight)],
            ((ScissorStair)parsed["scissor"]).StairA.Flights!.Concat(((ScissorStair)parsed["scissor"]).StairB.Flights!).Select(f => f.GetType()));
        // Records compare by value: an entity equals its copy, a member read twice from the same JSON
        // equals itself, and neither equals null.
        var wellEntity = read.Entities[^1];
        var well = (WindowWell)parsed["well"];
        Assert.True(wellEntity == wellEntity with { } && wellEntity != null);
        // The as cast yields null if Parse returns another type, which would fail the equality.
        Assert.True(well == WireEntityData.Parse(wellEntity.Type, wellEntity.Data) as WindowWell && well != null);
    }

    [Fact]
    public void A_human_edit_batch_with_every_edit_type_round_trips()
    {
        // One item per human edit kind, each told apart by its type tag in the JSON.
        var batch = new HumanEditBatchPayload
        {
            Origin = HumanEditBatchPayloadOrigin.Person,
            Items =
            [
                new ConstraintDeletedHumanEdit { Kind = "alignment", Members = ["w1", "w2"] },
                new ElementAddedHumanEdit { Spec = new AddedElementSpec { Kind = "WallInstance", Name = "w3" } },
                new ElementDeletedHumanEdit { ElementGuid = "guid-1" },
                new FieldOverridesHumanEdit { ElementGuid = "guid-2", Overrides = [new FieldOverrideItem { Field = "height" }] },
                new LevelDeletedHumanEdit { Name = "L2" },
            ],
        };

        var json = JsonSerializer.Serialize(batch);
        var read = JsonSerializer.Deserialize<HumanEditBatchPayload>(json)!;

        // The item types come back in order, and writing the result again reproduces the first
        // JSON string exactly.
        Assert.Equal(batch.Items.Select(i => i.GetType()), read.Items.Select(i => i.GetType()));
        Assert.Equal(json, JsonSerializer.Serialize(read));
    }

    [Fact]
    public void An_event_of_an_unknown_type_is_kept_whole_while_a_known_one_is_typed()
    {
        // future_thing has no typed event, while elements_healed does, carrying an element list
        // whose element_id is 7.
        const string unknown = """{"event":{"type":"future_thing","payload":{"x":1}}}""";
        const string healed = """{"event":{"type":"elements_healed","payload":{"elements":[{"element_id":7,"kind":"wall","name":"w1"}]}}}""";

        var kept = JsonSerializer.Deserialize<EventIn>(unknown)!;
        var typed = JsonSerializer.Deserialize<EventIn>(healed)!;

        Assert.IsType<UnknownEvent>(kept.Event);
        // The unknown event writes back its type and payload unchanged, so nothing is lost by
        // passing it along.
        Assert.Equal(unknown, JsonSerializer.Serialize(kept));
        var item = Assert.Single(Assert.IsType<ElementsHealedEvent>(typed.Event).Payload.Elements);
        Assert.Equal(7, item.ElementId);
    }

    /// <summary>
    /// Each row gives the target type, the JSON to read, and a fragment the exception message must
    /// contain, such as the unknown kind or the missing key. The separator row fails on points even
    /// though railings accept a polyline, so the separator's curve union has no polyline member.
    /// The beam row with start, end and radius_x matches keys of both a line and an ellipse.
    /// </summary>
    public static TheoryData<Type, string, string> Refused => new()
    {
        // An unknown kind of a tagged union.
        { typeof(BeamInstance), """{"level":{"name":"L0","elevation":{"value":0}},"location_line":{"start":{"x":0,"y":0},"end":{"x":1,"y":0}},"profile":{"kind":"hexagon","width":1}}""", "hexagon" },
        { typeof(CurtainWallType), """{"name":"t","vertical_interior_mullion":{"kind":"x_corner","name":"m"}}""", "x_corner" },
        { typeof(HumanEditBatchPayload), """{"items":[{"type":"element_moved","element_guid":"g"}]}""", "element_moved" },
        // An unknown member of an enum.
        { typeof(WallInstance), """{"base_level":{"name":"L0","elevation":{"value":0}},"location_line":{"start":{"x":0,"y":0},"end":{"x":1,"y":0}},"location_line_reference":"sideways"}""", "sideways" },
        { typeof(WallEndJoin), """{"join_type":"Miter"}""", "Miter" },
        // A shape with the keys of no member, or of two, of an untagged union.
        { typeof(RoomSeparator), """{"name":"s","base_level":{"name":"L0","elevation":{"value":0}},"line":{"points":[]}}""", "keys of no member" },
        { typeof(BeamInstance), """{"level":{"name":"L0","elevation":{"value":0}},"location_line":{"start":{"x":0,"y":0},"end":{"x":1,"y":0},"radius_x":{"value":1}}}""", "more than one member" },
        { typeof(BeamInstance), """{"level":{"name":"L0","elevation":{"value":0}},"location_line":{"start":{"x":0,"y":0},"end":{"x":1,"y":0}},"material_ref":{"name":"Concrete"}}""", "keys of no member" },
        // A missing required field, at the top and inside a union member.
        { typeof(WallInstance), """{"base_level":{"name":"L0","elevation":{"value":0}}}""", "'location_line'" },
        { typeof(WallInstance), """{"base_level":{"name":"L0","elevation":{"value":0}},"location_line":{"start":{"x":0,"y":0}}}""", "'end'" },
        { typeof(OpeningElement), """{"origin":{"y":1}}""", "'x'" },
        { typeof(HostApplyProgress), """{"age_s":0,"applied":1,"base_hash":"h","blocked":0,"pending":0,"quiescent":true,"failure":{"hold":"dialog","message":"m","failed_at":"2026-01-01T00:00:00Z"}}""", "'failed_passes'" },
    };

    [Theory]
    [MemberData(nameof(Refused))]
    public void Unknown_kinds_unmatched_shapes_and_missing_required_fields_are_refused(Type type, string json, string named)
    {
        // ThrowsAny also accepts exceptions derived from JsonException, and the untyped
        // Deserialize reads into whichever type the row names.
        var refusal = Assert.ThrowsAny<JsonException>(() => JsonSerializer.Deserialize(json, type));

        Assert.Contains(named, refusal.Message);
    }

    [Fact]
    public void An_entity_of_an_unknown_type_is_not_read_while_a_known_one_is()
    {
        // A wall whose enum values are written in snake_case: finish_face_exterior and squareoff.
        var data = JsonDocument.Parse("""{"base_level":{"name":"L0","elevation":{"value":0}},"location_line":{"start":{"x":0,"y":0},"end":{"x":4,"y":0}},"location_line_reference":"finish_face_exterior","join_start":{"join_type":"squareoff","allowed":false}}""").RootElement;

        var wall = Assert.IsType<WallInstance>(WireEntityData.Parse("WallInstance", data));

        // The type name is matched case-sensitively: the lowercase name returns null rather than
        // throwing.
        Assert.Null(WireEntityData.Parse("wallinstance", data));
        // The snake_case strings map onto the PascalCase enum members.
        Assert.Equal(WallLocationLine.FinishFaceExterior, wall.LocationLineReference);
        Assert.Equal(WallJoinType.Squareoff, wall.JoinStart!.JoinType);
    }
}
