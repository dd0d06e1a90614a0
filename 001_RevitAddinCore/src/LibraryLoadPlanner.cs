namespace RevitAddin.Core;

// Decides what the library lends to a plan: which catalog row a command resolves to and which
// family files that plan needs. Two callers share it: the server, which plans the commands of a
// request, and the picker, which plans a synthetic command per family and type pair.
public static class LibraryLoadPlanner
{
    // The picker's input: one synthetic family command per selected row, planned exactly like the
    // server's commands.
    public static LibraryLoadPlan PlanSelected(
        IReadOnlyList<SelectedFamilyType> selected,
        IReadOnlyDictionary<string, IReadOnlySet<string>> projectFamilies,
        LibraryFamilyIndex index)
    {
        // One command per row, in order; rows repeating a family and type collapse in Plan.
        IElementCommand[] commands = [.. selected.Select(row => (IElementCommand)new CreateFamilyCommand(
                // Family is the catalog's own name, used as the roster name as well.
                row.Family,
                RevitName.FromDsl(row.TypeName),
                0, 0, 0, 0, 0, default, false,
                RevitName.FromDsl(row.Family), "", true,
                0, 0, 0,
                row.Category,
                TypeAuthority.Stated,
                null, null, null, null, null, null, null, null))];
        return Plan(commands, projectFamilies, index);
    }

    // `projectFamilies` is the project's type names keyed by family; a family the project lacks has
    // no entry. Each command that authors a family found in the index adds a demand for it; a family
    // the project already holds is only considered when its types come from a catalog. Every
    // catalog row the commands need is collected once, and a command whose row cannot be resolved
    // is refused with the reason.
    public static LibraryLoadPlan Plan(
        IEnumerable<IElementCommand> commands,
        IReadOnlyDictionary<string, IReadOnlySet<string>> projectFamilies,
        LibraryFamilyIndex index)
    {
        ArgumentNullException.ThrowIfNull(commands);
        ArgumentNullException.ThrowIfNull(projectFamilies);
        ArgumentNullException.ThrowIfNull(index);
        // Keyed ordinally, so family names differing only in case are separate demands.
        Dictionary<string, (LibraryFamily Family, List<string> Types, IReadOnlySet<string>? Present)> demand
            = new(StringComparer.Ordinal);
        List<LibraryLoadRefusal> refusals = [];
        foreach (IElementCommand command in commands)
        {
            if (LibraryFamilyLoading.AuthoredFamily(command) is not { } familyName)
            {
                continue;
            }
            if (!demand.TryGetValue(familyName, out (LibraryFamily Family, List<string> Types, IReadOnlySet<string>? Present) entry))
            {
                // The project's type set is looked up only when a family is first demanded; later
                // commands for it reuse the entry.
                IReadOnlySet<string>? present = projectFamilies.TryGetValue(familyName, out IReadOnlySet<string>? seeded) ? seeded : null;
                // A family the index lacks, or one the project holds whose types are not
                // catalog-driven, adds no demand. Nothing is recorded, so a later command for the
                // same family is checked again.
                if (LibraryFamilyLoading.Find(command, index) is not { } found || (present is not null && !found.TypesFromCatalog))
                {
                    continue;
                }
                entry = (found, [], present);
                demand.Add(familyName, entry);
            }
            // A family without catalog types is demanded with no rows. A null from RowFor means
            // this command needs nothing loaded.
            if (!entry.Family.TypesFromCatalog
                || RowFor(command, entry.Family, entry.Present) is not (var row, var problem))
            {
                continue;
            }
            if (problem is not null)
            {
                refusals.Add(new LibraryLoadRefusal(command, problem));
                continue;
            }
            // Several commands naming the same row load it once.
            if (row is not null && !entry.Types.Contains(row))
            {
                entry.Types.Add(row);
            }
        }
        // A catalog-typed demand with no rows to load stays out of the plan.
        List<LibraryFamilyLoad> loads = [.. demand.Values
            .Where(load => !load.Family.TypesFromCatalog || load.Types.Count > 0)
            .Select(load => new LibraryFamilyLoad(load.Family, load.Types, load.Present is not null))];
        return new LibraryLoadPlan(loads, refusals);
    }

    // The catalog's own type name for the command's family and type. A command's explicitly
    // authored type names the row straight; otherwise the requested type is used when the catalog
    // lists it, and a family whose catalog lists exactly one type means that type. Null where the
    // family lists several types and the request names none of them.
    public static string? CatalogRowOf(IElementCommand command, LibraryFamily family)
    {
        ArgumentNullException.ThrowIfNull(family);
        // Computed before the authored check but used only by the catalog fallback.
        string dslRow = RevitName.FromDsl(TypeNameOf(command)).Value;
        if (LibraryFamilyLoading.AuthoredType(command) is { } authored)
        {
            return authored;
        }
        // An exact name match wins. A single-type catalog takes any request: asking for "Large"
        // against {"Standard"} gives "Standard".
        return family.Types.Any(type => type.Name == dslRow)
            ? dslRow
            : family.Types.Count == 1
                ? family.Types[0].Name
                : null;
    }

    // The row key's type name where the command has one, else the requested type.
    private static string TypeNameOf(IElementCommand command) =>
        LibraryFamilyLoading.RowKey(command)?.TypeName ?? LibraryFamilyLoading.Requested(command);

    // The catalog row the family's file loads for this command, or the problem with the row; null
    // where there is nothing to load. `present` is the project's type names for this family, or null
    // where the project has no family of that name. When the project holds the family, only a
    // catalogued row it lacks is loaded, and only if the project's family is the library's; a row
    // the project already has needs nothing. Without the family in the project, a row must be in
    // the catalog.
    private static (string? Row, string? Problem)? RowFor(IElementCommand command, LibraryFamily family, IReadOnlySet<string>? present)
    {
        string requested = TypeNameOf(command);
        string? row = CatalogRowOf(command, family);
        bool inCatalog = row is not null && family.Types.Any(type => type.Name == row);
        if (present is not null)
        {
            // True when every project type is catalogued, and vacuously true for an empty set. For
            // example, project {A,B} with catalog {A,B,C} counts; project {A,X} does not.
            bool projectIsThisFamily = present.All(name => family.Types.Any(type => type.Name == name));
            if (row is not null)
            {
                if (!present.Contains(row) && inCatalog)
                {
                    return !projectIsThisFamily
                        ? (null, $"the project's family '{family.FamilyName}' is not the library's " +
                            $"(it has types the library's catalog does not list), so Lanlafen AI does not add " +
                            $"the type '{row}' to it; pick a type it has")
                        : (row, null);
                }
                // The row is already in the project, or it is an authored row the catalog lacks.
                // Neither loads nor refuses.
                return null;
            }
            // With no resolvable row, only the library's own family refuses; a foreign project
            // family is left to its own types.
            return projectIsThisFamily ? (null, NoRowNamed(family, requested)) : null;
        }
        if (row is not null)
        {
            // Only an authored row can be outside the catalog here.
            return inCatalog ? (row, null) : (null, "its type catalog has no type '" + row + "'");
        }
        return (null, NoRowNamed(family, requested));
    }

    private static string NoRowNamed(LibraryFamily family, string typeName) =>
        $"its type catalog lists {family.Types.Count} types and '{typeName}' names none of them; pick a type";
}
