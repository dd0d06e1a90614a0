using System.Text.Json.Serialization;

namespace RevitAddin.Core;

/// <summary>
/// One held-back record as the editor transports it: the record's command kind, the fields it holds,
/// and the values of those fields pulled out of the record.
/// </summary>
public sealed record PersistedHeldBack(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("fields")][property: JsonConverter(typeof(HeldFieldNamesConverter))] HeldFields Fields,
    [property: JsonPropertyName("values")] HeldValues Values)
{
    /// <summary>
    /// One held-back record off the wire, or null for a wrong shape: a requirement's own error, judged
    /// beside the rest of the requirement at apply time rather than aborting the whole list.
    /// </summary>
    public static PersistedHeldBack? Read(System.Text.Json.JsonElement held)
    {
        try
        {
            // A wrong shape, including flags given as integers, which the converter refuses,
            // throws JsonException here and is caught below. A JSON null comes back as null and
            // fails the pattern check.
            var persisted = System.Text.Json.JsonSerializer.Deserialize<PersistedHeldBack>(held);
            // Fields must be holdable by the record's kind or the requirement is refused: honoring them
            // against a mismatched record would write what the user excluded. A held room number must
            // carry its value, and a held fire rating one that is NaN or finite and not negative.
            if (persisted is { Kind: not null, Values: not null }
                && (persisted.Fields & ~LastWriteRecord.HoldableBy(persisted.Kind)) is HeldFields.None
                && (!persisted.Fields.HasFlag(HeldFields.RoomNumber) || persisted.Values.RoomNumber is not null)
                && (!persisted.Fields.HasFlag(HeldFields.FireRating)
                    || persisted.Values.FireRatingHours is double.NaN or >= 0 and < double.PositiveInfinity))
                return persisted;
        }
        catch (System.Text.Json.JsonException)
        {
        }

        // Reached both for malformed JSON and for a well-formed record that fails the checks, so
        // callers see a single null for either case.
        return null;
    }

    /// <summary>The persisted form of a held-back record: the record's own kind, its flags, and the values they copy.</summary>
    public static PersistedHeldBack? Of(HeldBack? heldBack) => heldBack?.Record switch
    {
        CreateRoomCommand room => new PersistedHeldBack(room.Kind, heldBack!.Fields, new(RoomNumber: room.Number)),
        CreateWallCommand wall => new PersistedHeldBack(wall.Kind, heldBack!.Fields, HeldValues.OfWall(wall)),
        CreateFloorCommand floor => new PersistedHeldBack(floor.Kind, heldBack!.Fields, HeldValues.OfFloor(floor)),
        CreateWallHostedCoveringCommand covering when heldBack!.Fields.HasFlag(HeldFields.Level)
            => new PersistedHeldBack(covering.Kind, HeldFields.Level, HeldValues.OfCovering(covering)),
        _ => null,
    };

    /// <summary>
    /// The resistance for replay: this requirement's command with its recorded values held back.
    /// Null when the command is of another kind, of an unknown type, or a room while no room number
    /// was recorded.
    /// </summary>
    public HeldBack? Restore(IElementCommand command)
    {
        // A null command is a caller error and throws, because a null return already means a
        // command of another kind or an unknown type.
        ArgumentNullException.ThrowIfNull(command);

        // A command of another kind is refused before matching, so values recorded for one kind
        // are never laid onto a different command type.
        IElementCommand? onto = command.Kind != Kind ? null : command switch
        {
            CreateRoomCommand room when Values.RoomNumber is { } number => room with { Number = number },
            CreateWallCommand wall => Values.OntoWall(wall),
            CreateFloorCommand floor => Values.OntoFloor(floor),
            CreateWallHostedCoveringCommand covering => Values.OntoCovering(covering),
            _ => null,
        };
        // The unchanged command goes in beside the one carrying the recorded values.
        return onto is not null ? LastWriteRecord.HeldBackOf(command, onto, Fields) : null;
    }
}

/// <summary>
/// The flag values of <see cref="HeldFields"/> as their JSON names, exactly as declared; integer
/// values are refused.
/// </summary>
public sealed class HeldFieldNamesConverter() : JsonStringEnumConverter<HeldFields>(namingPolicy: null, allowIntegerValues: false);

/// <summary>One level, by name, kept with its Level's own UniqueId.</summary>
public sealed record PersistedLevel([property: JsonPropertyName("name")] string Name, [property: JsonPropertyName("uid")] string Uid)
{
    public static PersistedLevel Of(LevelRef level) => new(level.Name.Value, level.Uid);

    public LevelRef ToLevelRef() => new(RevitName.FromDsl(Name), Uid);
}
