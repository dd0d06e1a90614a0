/*
 * Describes mullion slot shapes as a closed family of immutable records, one nested record per
 * shape. System.Text.Json reads and writes them polymorphically, keyed on a "$slot" property whose
 * tag picks the record type, such as "circle" for Circle. Each shape carries its type name and its
 * own dimensions, and Name gives that type name uniformly whatever the shape.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core;

/// <summary>
/// Polymorphic mullion slot specification. Serialized with a "$slot" discriminator.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$slot")]
[JsonDerivedType(typeof(MullionSlotStatement.None), "none")]
[JsonDerivedType(typeof(MullionSlotStatement.Rectangle), "rectangle")]
[JsonDerivedType(typeof(MullionSlotStatement.Circle), "circle")]
[JsonDerivedType(typeof(MullionSlotStatement.Outline), "outline")]
[JsonDerivedType(typeof(MullionSlotStatement.LCorner), "l_corner")]
[JsonDerivedType(typeof(MullionSlotStatement.VCorner), "v_corner")]
[JsonDerivedType(typeof(MullionSlotStatement.TrapezoidCorner), "trapezoid_corner")]
[JsonDerivedType(typeof(MullionSlotStatement.QuadCorner), "quad_corner")]
public abstract record MullionSlotStatement
{
    /// <summary>
    /// The private constructor lets only the nested records derive from this type, so the eight
    /// registered discriminators cover every possible subtype.
    /// </summary>
    private MullionSlotStatement()
    {
    }

    /// <summary>
    /// For every shape except None this returns the TypeName the record was built with.
    /// </summary>
    public abstract string Name { get; }

    /// <summary>
    /// Stands for having no slot; it serializes with the tag "none" and has no other data.
    /// </summary>
    public sealed record None : MullionSlotStatement
    {
        /// <summary>
        /// None has no type name, so it reports an empty string.
        /// </summary>
        public override string Name => string.Empty;
    }

    public sealed record Rectangle(
        string TypeName,
        double WidthMeters,
        double DepthMeters) : MullionSlotStatement
    {
        public override string Name => TypeName;
    }

    public sealed record Circle(
        string TypeName,
        double RadiusMeters) : MullionSlotStatement
    {
        public override string Name => TypeName;
    }

    /// <summary>
    /// Unlike the other shapes, its geometry is a free list of points rather than fixed dimensions.
    /// </summary>
    public sealed record Outline(
        string TypeName,
        EquatableArray<PointXY> Points) : MullionSlotStatement
    {
        public override string Name => TypeName;
    }

    /// <summary>
    /// Differs from VCorner only by the extra OffsetMeters value.
    /// </summary>
    public sealed record LCorner(
        string TypeName,
        double Leg1Meters,
        double Leg2Meters,
        double ThicknessMeters,
        double OffsetMeters) : MullionSlotStatement
    {
        public override string Name => TypeName;
    }

    public sealed record VCorner(
        string TypeName,
        double Leg1Meters,
        double Leg2Meters,
        double ThicknessMeters) : MullionSlotStatement
    {
        public override string Name => TypeName;
    }

    public sealed record TrapezoidCorner(
        string TypeName,
        double CenterWidthMeters,
        double DepthMeters) : MullionSlotStatement
    {
        public override string Name => TypeName;
    }

    public sealed record QuadCorner(
        string TypeName,
        double Depth1Meters,
        double Depth2Meters) : MullionSlotStatement
    {
        public override string Name => TypeName;
    }
}
