/*
 * Gives each wall-hosted covering that carries a patch the frame of the element it is hosted on.
 * CommandsByHostKey builds a lookup from host keys to wall, column and ceiling commands, using the
 * model snapshot's entities for IFC global ids, FennoRaElementUid values and column base shifts.
 * Attach then looks up each covering's HostId in that map and derives the frame from the host
 * command it finds.
 */
namespace RevitAddin.Core;

public static class WallPatchHostFrames
{
    public static List<IElementCommand> Attach(
        IReadOnlyList<IElementCommand> commands,
        Wire.ModelSnapshot model)
    {
        ArgumentNullException.ThrowIfNull(commands);
        ArgumentNullException.ThrowIfNull(model);

        Dictionary<string, IElementCommand> hosts = CommandsByHostKey(
            commands,
            model);
        // A covering whose HostId finds no host keeps its existing HostFrame. A host that is found
        // but is a ceiling, or a column when the patch has no ColumnFace, sets the frame to null.
        return commands
            .Select(command => command is CreateWallHostedCoveringCommand
                               { Patch: not null } covering &&
                               hosts.TryGetValue(covering.HostId, out IElementCommand? host)
                ? covering with
                {
                    HostFrame = host switch
                    {
                        CreateWallCommand wall => WallPatchHostFrame.Of(wall),
                        CreateColumnCommand column when covering.Patch.ColumnFace
                            is { } face => ColumnCladdingSurfacePlan.Frame(column, face),
                        _ => null
                    }
                }
                : command)
            .ToList();
    }

    public static Dictionary<string, IElementCommand> CommandsByHostKey(
        IEnumerable<IElementCommand> commands,
        Wire.ModelSnapshot model)
    {
        // A source name shared by two host commands is dropped here, so neither command can be
        // reached by that name.
        Dictionary<string, IElementCommand> names = commands
            .Where(command => command is CreateWallCommand or CreateColumnCommand
                or CreateCeilingCommand)
            .GroupBy(command => command.SourceName, StringComparer.Ordinal)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single(), StringComparer.Ordinal);

        Dictionary<string, IElementCommand> shiftedColumns = new(names,
            StringComparer.Ordinal);
        var keyed = new List<(string Key, IElementCommand Command, int Rank)>();
        foreach (Wire.WireEntity entity in model.Entities)
        {
            if (entity.Name is not { } sourceName ||
                !names.TryGetValue(sourceName, out IElementCommand? command))
                continue;

            // Each match shifts from the unshifted command in names. If several entities share a
            // name, the last one's Z is the one kept. A missing Z adds 0.
            if (command is CreateColumnCommand shifted &&
                ForwardTranslator.ReadEntityData(entity).Data is Wire.ColumnInstance
                    column &&
                column.Location is { } location)
                shiftedColumns[sourceName] = command = shifted with
                {
                    BaseOffsetMeters = shifted.BaseOffsetMeters +
                                       (location.Z ?? 0d)
                };

            // Keys added from here carry the shifted column, so every key for a column resolves to
            // the same shifted command.
            if (ForwardTranslator.TryGetIfcGlobalId(entity) is { } ifcGuid)
                keyed.Add((ifcGuid, command, 0));

            string? author = ForwardTranslator.ReadEntityData(entity).Data switch
            {
                Wire.WallInstance { FennoRaElementUid: { } uid } => uid,
                Wire.ColumnInstance { FennoRaElementUid: { } uid } => uid,
                Wire.CeilingInstance { FennoRaElementUid: { } uid } => uid,
                _ => null
            };
            if (!string.IsNullOrWhiteSpace(author))
                keyed.Add((author, command, 1));
        }
        keyed.AddRange(shiftedColumns.Select(alias => (alias.Key, alias.Value, 2)));

        var resolved = new Dictionary<string, IElementCommand>(StringComparer.Ordinal);
        foreach (IGrouping<string, (string Key, IElementCommand Command, int Rank)> item in
                 keyed.GroupBy(item => item.Key))
        {
            // Lower ranks win: IFC global ids (0), then FennoRaElementUid (1), then source names
            // (2). For example, if key "A" is one wall's global id and another wall's source name,
            // the global id decides.
            int rank = item.Min(item => item.Rank);
            IElementCommand[] commandsAtRank = item
                .Where(item => item.Rank == rank)
                .Select(item => item.Command)
                .Distinct()
                .ToArray();
            // A key that points to two different commands at its winning rank is ambiguous and is
            // left out entirely.
            if (commandsAtRank.Length == 1)
                resolved[item.Key] = commandsAtRank[0];
        }
        return resolved;
    }
}
