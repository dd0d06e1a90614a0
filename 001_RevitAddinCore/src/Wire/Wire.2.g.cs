#nullable enable

namespace RevitAddin.Core.Wire;

/// <summary>
/// Human edits the caller parked locally as unconfirmed absorbed and sent to the host only after a fresh session handshake.
/// </summary>
[global::System.Diagnostics.CodeAnalysis.SuppressMessage("ApiDesign", "RS0016", Justification = "Generated from `@local.staged_human_paint` and pinned into the reviewed API surface snapshot")]
public sealed partial record HumanEditBatchPayload
{
    /// <summary>
    /// One kind-tagged human edit; a failed item is reported by index while its siblings still apply.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonPropertyName("items")]
    public required global::System.Collections.Generic.IReadOnlyList<IHumanEdit> Items { get; init; }
    [global::System.Text.Json.Serialization.JsonPropertyName("origin")]
    [global::System.Text.Json.Serialization.JsonIgnore(Condition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public HumanEditBatchPayloadOrigin?
        Origin { get; init; }
    /// <summary>
    /// Present only when the batch carries recovery-only paint authored while editing an older saved checkpoint.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonPropertyName("recovery_precondition")]
    [global::System.Text.Json.Serialization.JsonIgnore(Condition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public SavedCheckpointPrecondition?
        RecoveryPrecondition { get; init; }
}

/// <inheritdoc />
[global::System.Diagnostics.CodeAnalysis.SuppressMessage(
    "ApiDesign",
    "RS0016",
    Justification = "Generated from `@local.staged_human_paint` and pinned into the reviewed API surface snapshot"
)]
public sealed partial record HumanEditBatchPayload
{
    [global::System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    private HumanEditBatchPayload(HumanEditBatchPayload original)
    {
        Items = original.Items;
        Origin = original.Origin;
        RecoveryPrecondition = original.RecoveryPrecondition;
    }

    public HumanEditBatchPayload()
    {
    }
}

internal sealed class HumanEditBatchPayloadOriginJsonConverter
    : global::System.Text.Json.Serialization.JsonConverter<HumanEditBatchPayloadOrigin>
{
    public override HumanEditBatchPayloadOrigin Read(
        ref global::System.Text.Json.Utf8JsonReader reader,
        global::System.Type typeToConvert,
        global::System.Text.Json.JsonSerializerOptions options)
    {
        return WireJson.ReadString(ref reader, "HumanEditBatchPayloadOrigin") switch
        {
            "person" => HumanEditBatchPayloadOrigin.Person,
            "reopen_difference" => HumanEditBatchPayloadOrigin.ReopenDifference,
            { } variant => throw WireJson.NoMember(nameof(HumanEditBatchPayloadOrigin), variant)
        };
    }

    public override void Write(
        global::System.Text.Json.Utf8JsonWriter writer,
        HumanEditBatchPayloadOrigin value,
        global::System.Text.Json.JsonSerializerOptions options)
    {
        writer.WriteStringValue(value switch
        {
            HumanEditBatchPayloadOrigin.Person => "person",
            HumanEditBatchPayloadOrigin.ReopenDifference => "reopen_difference",
            _ => throw new global::System.ArgumentOutOfRangeException(nameof(value), value, null)
        });
    }
}

/// <summary>
/// The status of one intent, positionally aligned with the request.
/// </summary>
[global::System.Diagnostics.CodeAnalysis.SuppressMessage("ApiDesign", "RS0016", Justification = "Generated from `@local.staged_human_paint` and pinned into the reviewed API surface snapshot")]
public sealed partial record HumanEditResult
{
    /// <summary>
    /// An Autodesk.Revit.DB.ElementId; `"-1"` when the request item did not decode.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonPropertyName("element")]
    public required string Element { get; init; }
    /// <summary>
    /// 0-based index of the reported item.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonPropertyName("index")]
    public required long Index { get; init; }
    /// <summary>
    /// Closed absorbed, noop, skipped, declined.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonPropertyName("outcome")]
    public required HumanEditResultOutcome Outcome { get; init; }
    /// <summary>
    /// Present only for rejected items.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonPropertyName("reason")]
    [global::System.Text.Json.Serialization.JsonIgnore(Condition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; init; }
}

/// <inheritdoc />
[global::System.Diagnostics.CodeAnalysis.SuppressMessage(
    "ApiDesign",
    "RS0016",
    Justification = "Generated from `@local.staged_human_paint` and pinned into the reviewed API surface snapshot"
)]
public sealed partial record HumanEditResult
{
    [global::System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    private HumanEditResult(HumanEditResult original)
    {
        Element = original.Element;
        Index = original.Index;
        Outcome = original.Outcome;
        Reason = original.Reason;
    }

    public HumanEditResult()
    {
    }
}

internal sealed class HumanEditResultOutcomeJsonConverter
    : global::System.Text.Json.Serialization.JsonConverter<HumanEditResultOutcome>
{
    public override HumanEditResultOutcome Read(
        ref global::System.Text.Json.Utf8JsonReader reader,
        global::System.Type typeToConvert,
        global::System.Text.Json.JsonSerializerOptions options)
    {
        return WireJson.ReadString(ref reader, "HumanEditResultOutcome") switch
        {
            "absorbed" => HumanEditResultOutcome.Absorbed,
            "noop" => HumanEditResultOutcome.Noop,
            "skipped" => HumanEditResultOutcome.Skipped,
            "declined" => HumanEditResultOutcome.Declined,
            { } variant => throw WireJson.NoMember(nameof(HumanEditResultOutcome), variant)
        };
    }

    public override void Write(
        global::System.Text.Json.Utf8JsonWriter writer,
        HumanEditResultOutcome value,
        global::System.Text.Json.JsonSerializerOptions options)
    {
        writer.WriteStringValue(value switch
        {
            HumanEditResultOutcome.Absorbed => "absorbed",
            HumanEditResultOutcome.Noop => "noop",
            HumanEditResultOutcome.Skipped => "skipped",
            HumanEditResultOutcome.Declined => "declined",
            _ => throw new global::System.ArgumentOutOfRangeException(nameof(value), value, null)
        });
    }
}

internal sealed class ICurtainMullionTypeOrNoMullionOrLCornerMullionOrVCornerMullionOrTrapezoidCornerMullionOrQuadCornerMullionJsonConverter
    : global::System.Text.Json.Serialization.JsonConverter<ICurtainMullionTypeOrNoMullionOrLCornerMullionOrVCornerMullionOrTrapezoidCornerMullionOrQuadCornerMullion>
{
    public override ICurtainMullionTypeOrNoMullionOrLCornerMullionOrVCornerMullionOrTrapezoidCornerMullionOrQuadCornerMullion Read(
        ref global::System.Text.Json.Utf8JsonReader reader,
        global::System.Type typeToConvert,
        global::System.Text.Json.JsonSerializerOptions options)
    {
        using var document = global::System.Text.Json.JsonDocument.ParseValue(ref reader);
        var element = document.RootElement;
        return WireJson.StringProperty(element, "kind") switch
        {
            "l_corner" => WireJson.Read<LCornerMullion>(element, options),
            "mullion" => WireJson.Read<CurtainMullionType>(element, options),
            "none" => WireJson.Read<NoMullion>(element, options),
            "quad_corner" => WireJson.Read<QuadCornerMullion>(element, options),
            "trapezoid_corner" => WireJson.Read<TrapezoidCornerMullion>(element, options),
            "v_corner" => WireJson.Read<VCornerMullion>(element, options),
            var variant => throw WireJson.NoMember(
                nameof(ICurtainMullionTypeOrNoMullionOrLCornerMullionOrVCornerMullionOrTrapezoidCornerMullionOrQuadCornerMullion),
                variant
            )
        };
    }

    public override void Write(
        global::System.Text.Json.Utf8JsonWriter writer,
        ICurtainMullionTypeOrNoMullionOrLCornerMullionOrVCornerMullionOrTrapezoidCornerMullionOrQuadCornerMullion value,
        global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.JsonSerializer.Serialize(writer, value, value.GetType(), options);
    }
}

internal sealed class IEventJsonConverter
    : global::System.Text.Json.Serialization.JsonConverter<IEvent>
{
    public override IEvent Read(
        ref global::System.Text.Json.Utf8JsonReader reader,
        global::System.Type typeToConvert,
        global::System.Text.Json.JsonSerializerOptions options)
    {
        using var document = global::System.Text.Json.JsonDocument.ParseValue(ref reader);
        var element = document.RootElement;
        return WireJson.StringProperty(element, "type") switch
        {
            "HumanEditBatch" => WireJson.Read<HumanEditBatchEvent>(element, options),
            "elements_healed" => WireJson.Read<ElementsHealedEvent>(element, options),
            "host_apply_progress" => WireJson.Read<HostApplyProgressEvent>(element, options),
            "host_hold" => WireJson.Read<HostHoldEvent>(element, options),
            "host_type_pick" => WireJson.Read<HostTypePickEvent>(element, options),
            "host_unsent_human_edits" => WireJson.Read<HostUnsentHumanEditsEvent>(element, options),
            "inapplicable_intent" => WireJson.Read<InapplicableIntentEvent>(element, options),
            "revit_dialog_answered" => WireJson.Read<RevitDialogAnsweredEvent>(element, options),
            "revit_warnings" => WireJson.Read<RevitWarningsEvent>(element, options),
            _ => WireJson.Read<UnknownEvent>(element, options)
        };
    }

    public override void Write(
        global::System.Text.Json.Utf8JsonWriter writer,
        IEvent value,
        global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.JsonSerializer.Serialize(writer, value, value.GetType(), options);
    }
}

internal sealed class IHumanEditJsonConverter
    : global::System.Text.Json.Serialization.JsonConverter<IHumanEdit>
{
    public override IHumanEdit Read(
        ref global::System.Text.Json.Utf8JsonReader reader,
        global::System.Type typeToConvert,
        global::System.Text.Json.JsonSerializerOptions options)
    {
        using var document = global::System.Text.Json.JsonDocument.ParseValue(ref reader);
        var element = document.RootElement;
        return WireJson.StringProperty(element, "type") switch
        {
            "constraint_deleted" => WireJson.Read<ConstraintDeletedHumanEdit>(element, options),
            "element_added" => WireJson.Read<ElementAddedHumanEdit>(element, options),
            "element_deleted" => WireJson.Read<ElementDeletedHumanEdit>(element, options),
            "field_overrides" => WireJson.Read<FieldOverridesHumanEdit>(element, options),
            "level_deleted" => WireJson.Read<LevelDeletedHumanEdit>(element, options),
            var variant => throw WireJson.NoMember(nameof(IHumanEdit), variant)
        };
    }

    public override void Write(
        global::System.Text.Json.Utf8JsonWriter writer,
        IHumanEdit value,
        global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.JsonSerializer.Serialize(writer, value, value.GetType(), options);
    }
}

internal sealed class IProfileJsonConverter
    : global::System.Text.Json.Serialization.JsonConverter<IProfile>
{
    public override IProfile Read(
        ref global::System.Text.Json.Utf8JsonReader reader,
        global::System.Type typeToConvert,
        global::System.Text.Json.JsonSerializerOptions options)
    {
        using var document = global::System.Text.Json.JsonDocument.ParseValue(ref reader);
        var element = document.RootElement;
        return WireJson.StringProperty(element, "kind") switch
        {
            "circular" => WireJson.Read<CircularProfile>(element, options),
            "i_shape" => WireJson.Read<IShapeProfile>(element, options),
            "polygon" => WireJson.Read<PolygonProfile>(element, options),
            "rectangular" => WireJson.Read<RectangularProfile>(element, options),
            var variant => throw WireJson.NoMember(nameof(IProfile), variant)
        };
    }

    public override void Write(
        global::System.Text.Json.Utf8JsonWriter writer,
        IProfile value,
        global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.JsonSerializer.Serialize(writer, value, value.GetType(), options);
    }
}

internal sealed class IMaterialOrMaterialLayerSetJsonConverter
    : global::System.Text.Json.Serialization.JsonConverter<IMaterialOrMaterialLayerSet>
{
    private static readonly (string[] Keys, global::System.Func<global::System.Text.Json.JsonElement, global::System.Text.Json.JsonSerializerOptions, IMaterialOrMaterialLayerSet> Read)[] Members =
    [
        (
            ["category", "cost", "density", "embodied_carbon", "flame_spread_class", "metallic", "property_sets", "roughness", "shading_color", "sound_transmission_class", "specific_heat", "texture", "thermal_conductivity", "transparency"],
            WireJson.Read<Material>
        ),
        (["exterior_shell_layer_count", "interior_shell_layer_count", "layers"], WireJson.Read<MaterialLayerSet>),
    ];

    public override IMaterialOrMaterialLayerSet Read(
        ref global::System.Text.Json.Utf8JsonReader reader,
        global::System.Type typeToConvert,
        global::System.Text.Json.JsonSerializerOptions options)
    {
        using var document = global::System.Text.Json.JsonDocument.ParseValue(ref reader);
        return WireJson.ReadByKeys(document.RootElement, options, nameof(IMaterialOrMaterialLayerSet), Members);
    }

    public override void Write(
        global::System.Text.Json.Utf8JsonWriter writer,
        IMaterialOrMaterialLayerSet value,
        global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.JsonSerializer.Serialize(writer, value, value.GetType(), options);
    }
}

internal sealed class ILineOrArcJsonConverter
    : global::System.Text.Json.Serialization.JsonConverter<ILineOrArc>
{
    private static readonly (string[] Keys, global::System.Func<global::System.Text.Json.JsonElement, global::System.Text.Json.JsonSerializerOptions, ILineOrArc> Read)[] Members =
    [
        (["end", "start"], WireJson.Read<Line>),
        (
            ["bounded_segments", "center", "end_point", "midpoint", "normal", "radius", "ref_direction", "start_angle", "start_point", "sweep_angle"],
            WireJson.Read<Arc>
        ),
    ];

    public override ILineOrArc Read(
        ref global::System.Text.Json.Utf8JsonReader reader,
        global::System.Type typeToConvert,
        global::System.Text.Json.JsonSerializerOptions options)
    {
        using var document = global::System.Text.Json.JsonDocument.ParseValue(ref reader);
        return WireJson.ReadByKeys(document.RootElement, options, nameof(ILineOrArc), Members);
    }

    public override void Write(
        global::System.Text.Json.Utf8JsonWriter writer,
        ILineOrArc value,
        global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.JsonSerializer.Serialize(writer, value, value.GetType(), options);
    }
}

internal sealed class IRectangularProfileOrCircularProfileOrPolygonProfileJsonConverter
    : global::System.Text.Json.Serialization.JsonConverter<IRectangularProfileOrCircularProfileOrPolygonProfile>
{
    public override IRectangularProfileOrCircularProfileOrPolygonProfile Read(
        ref global::System.Text.Json.Utf8JsonReader reader,
        global::System.Type typeToConvert,
        global::System.Text.Json.JsonSerializerOptions options)
    {
        using var document = global::System.Text.Json.JsonDocument.ParseValue(ref reader);
        var element = document.RootElement;
        return WireJson.StringProperty(element, "kind") switch
        {
            "circular" => WireJson.Read<CircularProfile>(element, options),
            "polygon" => WireJson.Read<PolygonProfile>(element, options),
            "rectangular" => WireJson.Read<RectangularProfile>(element, options),
            var variant => throw WireJson.NoMember(
                nameof(IRectangularProfileOrCircularProfileOrPolygonProfile),
                variant
            )
        };
    }

    public override void Write(
        global::System.Text.Json.Utf8JsonWriter writer,
        IRectangularProfileOrCircularProfileOrPolygonProfile value,
        global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.JsonSerializer.Serialize(writer, value, value.GetType(), options);
    }
}

internal sealed class ILineOrArcOrEllipseJsonConverter
    : global::System.Text.Json.Serialization.JsonConverter<ILineOrArcOrEllipse>
{
    private static readonly (string[] Keys, global::System.Func<global::System.Text.Json.JsonElement, global::System.Text.Json.JsonSerializerOptions, ILineOrArcOrEllipse> Read)[] Members =
    [
        (["end", "start"], WireJson.Read<Line>),
        (["bounded_segments", "end_point", "midpoint", "radius", "start_point"], WireJson.Read<Arc>),
        (["radius_x", "radius_y"], WireJson.Read<Ellipse>),
    ];

    public override ILineOrArcOrEllipse Read(
        ref global::System.Text.Json.Utf8JsonReader reader,
        global::System.Type typeToConvert,
        global::System.Text.Json.JsonSerializerOptions options)
    {
        using var document = global::System.Text.Json.JsonDocument.ParseValue(ref reader);
        return WireJson.ReadByKeys(document.RootElement, options, nameof(ILineOrArcOrEllipse), Members);
    }

    public override void Write(
        global::System.Text.Json.Utf8JsonWriter writer,
        ILineOrArcOrEllipse value,
        global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.JsonSerializer.Serialize(writer, value, value.GetType(), options);
    }
}

internal sealed class ILineOrArcOrHelixOrPolylineJsonConverter
    : global::System.Text.Json.Serialization.JsonConverter<ILineOrArcOrHelixOrPolyline>
{
    private static readonly (string[] Keys, global::System.Func<global::System.Text.Json.JsonElement, global::System.Text.Json.JsonSerializerOptions, ILineOrArcOrHelixOrPolyline> Read)[] Members =
    [
        (["end", "start"], WireJson.Read<Line>),
        (["bounded_segments", "end_point", "midpoint", "normal", "ref_direction", "start_point"], WireJson.Read<Arc>),
        (["end_z", "start_z"], WireJson.Read<Helix>),
        (["points"], WireJson.Read<Polyline>),
    ];

    public override ILineOrArcOrHelixOrPolyline Read(
        ref global::System.Text.Json.Utf8JsonReader reader,
        global::System.Type typeToConvert,
        global::System.Text.Json.JsonSerializerOptions options)
    {
        using var document = global::System.Text.Json.JsonDocument.ParseValue(ref reader);
        return WireJson.ReadByKeys(document.RootElement, options, nameof(ILineOrArcOrHelixOrPolyline), Members, WireJson.Read<Helix>);
    }

    public override void Write(
        global::System.Text.Json.Utf8JsonWriter writer,
        ILineOrArcOrHelixOrPolyline value,
        global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.JsonSerializer.Serialize(writer, value, value.GetType(), options);
    }
}
