using System.Text.Json.Serialization;

namespace RevitAddin.Core;

/// <summary>One <c>panel_material</c> statement: the target panel is identified by a design-local panel
/// name. It references a local panel definition; when that definition is already deployed, the loaded
/// provisional fields stay absent and the collector folds the shared deployed identity in.</summary>
public sealed record CurtainPanelStatement(
    string Name,
    double OffsetMeters,
    double ThicknessMeters,
    string? MaterialName = null,
    MaterialAppearance? Appearance = null)
{
    /// <summary>Omitted for deployed references.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MaterialName { get; init; } = MaterialName;

    /// <summary>Omitted for deployed references and when no appearance was lowered.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MaterialAppearance? Appearance { get; init; } = Appearance;
}

/// <summary>What a curtain panel should look like: a named rendering material, plus the appearance fields
/// paired with it when the rendering result lowered any. Applied here with no <c>applyto</c> selector.</summary>
public sealed record CurtainPanelMaterialIntent(RevitName Name, MaterialAppearance? Appearance = null);
