/*
 * Describes a steel I-section profile as a record derived from WireEntityData and implementing
 * IProfile. It has four required dimensions and a Kind tag defaulting to "i_shape". Equality,
 * hashing, member printing and copying each call the base record's version first and then handle
 * this class's five fields.
 */
namespace RevitAddin.Core.Wire;

using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Structural profile of a steel I-shaped cross-section (WF/HP).
/// </summary>
public sealed record IShapeProfile : WireEntityData, IProfile
{
    /// <summary>
    /// Flange thickness along depth (mm).
    /// </summary>
    [JsonPropertyName("flange_thickness")]
    public required double FlangeThickness
    {
        get => _flangeThickness;
        init => _flangeThickness = value;
    }

    /// <summary>
    /// Flange width across depth (mm).
    /// </summary>
    [JsonPropertyName("flange_width")]
    public required double FlangeWidth
    {
        get => _flangeWidth;
        init => _flangeWidth = value;
    }

    /// <summary>
    /// Wire tag discriminating the shape — defaults to 'i_shape'.
    /// </summary>
    [JsonPropertyName("kind")]
    public string Kind
    {
        // Not required, so deserialization keeps "i_shape" unless the JSON supplies its own kind
        // value.
        get => _kind;
        init => _kind = value;
    }

    /// <summary>
    /// Total depth of the section (mm).
    /// </summary>
    [JsonPropertyName("overall_depth")]
    public required double OverallDepth
    {
        get => _overallDepth;
        init => _overallDepth = value;
    }

    /// <summary>
    /// Web thickness along flange plane (mm).
    /// </summary>
    [JsonPropertyName("web_thickness")]
    public required double WebThickness
    {
        get => _webThickness;
        init => _webThickness = value;
    }

    /// <summary>
    /// Nothing here checks the dimensions, so zero, negative or NaN values are stored as given.
    /// </summary>
    private readonly double _flangeThickness;
    private readonly double _flangeWidth;
    private readonly string _kind;
    private readonly double _overallDepth;
    private readonly double _webThickness;

    /// <inheritdoc/>
    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("IShapeProfile");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    /// <inheritdoc/>
    protected override bool PrintMembers(StringBuilder builder)
    {
        // A comma separates the two parts only when the base printed members. An empty base gives
        // "IShapeProfile { FlangeThickness = ... }".
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("FlangeThickness = ");
        // double.ToString() uses the current culture, so 12.5 can print as "12,5" in some locales.
        builder.Append(FlangeThickness.ToString());
        builder.Append(", FlangeWidth = ");
        builder.Append(FlangeWidth.ToString());
        builder.Append(", Kind = ");
        builder.Append(Kind);
        builder.Append(", OverallDepth = ");
        builder.Append(OverallDepth.ToString());
        builder.Append(", WebThickness = ");
        builder.Append(WebThickness.ToString());
        return true;
    }

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        // Starts from the base hash, then folds in each field by multiplying by -1521134295 and
        // adding that field's hash.
        return (((((((((base.GetHashCode() * -1521134295) + EqualityComparer<double>.Default.GetHashCode(_flangeThickness)) * -1521134295) + EqualityComparer<double>.Default.GetHashCode(_flangeWidth)) * -1521134295) + EqualityComparer<string>.Default.GetHashCode(_kind)) * -1521134295) + EqualityComparer<double>.Default.GetHashCode(_overallDepth)) * -1521134295) + EqualityComparer<double>.Default.GetHashCode(_webThickness);
    }

    /// <inheritdoc/>
    public bool Equals(IShapeProfile? other)
    {
        // The base comparison runs first, and the field checks run only if it succeeds. Doubles
        // compare with double.Equals, so NaN equals NaN here even though NaN == NaN is false.
        return (object)this == other || (base.Equals((WireEntityData?)other) && EqualityComparer<double>.Default.Equals(_flangeThickness, other._flangeThickness) && EqualityComparer<double>.Default.Equals(_flangeWidth, other._flangeWidth) && EqualityComparer<string>.Default.Equals(_kind, other._kind) && EqualityComparer<double>.Default.Equals(_overallDepth, other._overallDepth) && EqualityComparer<double>.Default.Equals(_webThickness, other._webThickness));
    }

    /// <summary>
    /// Runs the base copy constructor first, so inherited fields are copied before this class's
    /// five.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    private IShapeProfile(IShapeProfile original)
        : base(original)
    {
        _flangeThickness = original._flangeThickness;
        _flangeWidth = original._flangeWidth;
        _kind = original._kind;
        _overallDepth = original._overallDepth;
        _webThickness = original._webThickness;
    }

    /// <inheritdoc/>
    public IShapeProfile()
    {
        // Set before any object initializer or JSON value, either of which can replace it.
        _kind = "i_shape";
    }
}
