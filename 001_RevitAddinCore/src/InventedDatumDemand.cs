using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;

namespace RevitAddin.Core;

/// <summary>
/// Provisions an imported datum only when a committed command actually uses it.
/// </summary>
/// <remarks>
/// An import section strip has no descriptor level: it is a tolerance bin, not a datum a person
/// placed. Provisioning every bin would create unused levels, so only a strip that one of the
/// commands uses earns a real level. The demand is read from the commands themselves, so its
/// reach matches their reach exactly.
/// </remarks>
public static class InventedDatumDemand
{
    /// <summary>The suffix of a level elevation property, e.g. LevelElevationMeters.</summary>
    private const string ElevationSuffix = "ElevationMeters";

    /// <summary>Reflected reference shapes, kept for the process so the scan is paid once.</summary>
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> LevelProperties = new();

    /// <summary>
    /// The levels to provision, given every command against them. A spec that is not an imported
    /// section bin is always provisioned. A section strip is dropped unless one of the commands
    /// uses it.
    /// </summary>
    public static IReadOnlyList<LevelSpec> ToProvision(
        IReadOnlyList<LevelSpec> specs,
        IEnumerable<IElementCommand> writes)
    {
        ArgumentNullException.ThrowIfNull(specs);
        ArgumentNullException.ThrowIfNull(writes);
        // With no section bins the input list is returned as the same instance and the commands
        // are never enumerated.
        if (!specs.Any(spec => spec.IsImportInventedDatum))
        {
            return specs;
        }

        // Uses are materialized once so that checking each spec does not rescan every command.
        List<LevelUse> uses = writes.SelectMany(UsesOf).ToList();
        // The filter keeps the original order of the specs.
        return specs.Where(spec => !spec.IsImportInventedDatum || uses.Any(use => use.Resolves(spec))).ToList();
    }

    /// <summary>
    /// Every level a command states, found through its declared properties so that no per-verb list
    /// has to be kept. A non-empty level reference counts as a named use. An elevation counts as an
    /// elevation use, marked as standing alone when the level reference of its own role is empty.
    /// Nested parts are searched too, unless the command resolves only its own levels.
    /// </summary>
    public static IReadOnlyList<LevelUse> UsesOf(IElementCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        var uses = new List<LevelUse>();
        // Only the top-level call honours the own-levels restriction, because nested calls take
        // the default and search their parts.
        Collect(command, uses, 0, nestedParts: command is not IResolvesOnlyItsOwnLevels);
        return uses;
    }

    /// <summary>
    /// Whether a command type declares any level-bearing member. For a command that resolves only
    /// its own levels, members whose element type is a type of this assembly do not count.
    /// </summary>
    public static bool StatesLevels(Type type)
    {
        ArgumentNullException.ThrowIfNull(type);
        bool ownOnly = typeof(IResolvesOnlyItsOwnLevels).IsAssignableFrom(type);
        return PropertiesOf(type).Any(property => !ownOnly || !IsCoreType(ElementTypeOf(property.PropertyType)));
    }

    /// <summary>
    /// Depth 0 is the command itself, and nesting stops below depth 3. This bounds the walk on deep
    /// or self-referencing object graphs.
    /// </summary>
    private static void Collect(object value, List<LevelUse> uses, int depth, bool nestedParts = true)
    {
        if (depth > 3)
        {
            return;
        }

        // Only the properties PropertiesOf kept are visited: level references, elevations named
        // with the suffix, and nested parts of this assembly.
        PropertyInfo[] properties = PropertiesOf(value.GetType());
        // Roles whose level reference is empty: an elevation in such a role stands alone, with no
        // level name beside it.
        HashSet<string> unnamed;
        HashSet<string> unnamedNames = new();
        foreach (string name in properties.Where(property =>
                     property.PropertyType == typeof(LevelRef) && ((LevelRef)property.GetValue(value)).IsEmpty)
                     .Select(property => LevelRoles.OfReference(property.Name)))
        {
            unnamedNames.Add(name);
        }

        unnamed = unnamedNames;

        foreach (PropertyInfo property in properties)
        {
            object raw = property.GetValue(value);
            switch (raw)
            {
                case LevelRef levelRef:
                {
                    if (!levelRef.IsEmpty)
                    {
                        uses.Add(new LevelUse(levelRef, null));
                    }
                    break;
                }
                // A double? holding a value arrives boxed as a double, while a null one boxes to
                // null and falls to default, so it is never recorded. A NaN elevation is recorded
                // but never marked as standing alone.
                case double elevation:
                    uses.Add(new LevelUse(null, elevation, !double.IsNaN(elevation) && unnamed.Contains(LevelRoles.OfElevation(property.Name))));
                    break;
                // A string is excluded because it is itself an enumerable of characters.
                case IEnumerable enumerable when raw is not string:
                    if (nestedParts)
                    {
                        foreach (object element in enumerable)
                        {
                            if (element is not null)
                            {
                                // Null elements inside a collection are skipped rather than
                                // searched.
                                Collect(element, uses, depth + 1);
                            }
                        }
                    }
                    break;
                default:
                    // A nested part of one of this assembly's own types is searched as well.
                    if (nestedParts && raw is not null && IsCoreType(raw.GetType()))
                    {
                        Collect(raw, uses, depth + 1);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// The filter runs once per type for the process. Indexers are excluded because GetValue
    /// without index arguments would throw on them.
    /// </summary>
    private static PropertyInfo[] PropertiesOf(Type type) => LevelProperties.GetOrAdd(
        type,
        type => type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.GetIndexParameters().Length == 0
                && (property.PropertyType == typeof(LevelRef)
                    || (IsElevation(property.PropertyType) && property.Name.EndsWith(ElevationSuffix, StringComparison.Ordinal))
                    || (IsCoreType(ElementTypeOf(property.PropertyType)) && StatesNested(ElementTypeOf(property.PropertyType), type))))
            .ToArray());

    /// <summary>
    /// Whether a nested part, other than the owner itself, declares a level reference or a level
    /// elevation of its own.
    /// </summary>
    private static bool StatesNested(Type part, Type owner) => part != owner
        && part.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Any(property => property.PropertyType == typeof(LevelRef)
                || (IsElevation(property.PropertyType) && property.Name.EndsWith(ElevationSuffix, StringComparison.Ordinal)));

    private static bool IsElevation(Type type) => type == typeof(double) || type == typeof(double?);

    /// <summary>
    /// For a collection this returns the element type of its first IEnumerable&lt;T&gt; interface,
    /// the type itself included, so List&lt;T&gt; and IEnumerable&lt;T&gt; give T. Any other type comes
    /// back unchanged.
    /// </summary>
    private static Type ElementTypeOf(Type type)
    {
        if (type != typeof(string))
        {
            Type generic = type.GetInterfaces().Prepend(type)
                .FirstOrDefault(face => face.IsGenericType && face.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            if (generic is not null)
            {
                return generic.GetGenericArguments()[0];
            }
        }

        return type;
    }

    /// <summary>
    /// A type of this assembly, other than an enum or a level reference.
    /// </summary>
    private static bool IsCoreType(Type type) =>
        type.Assembly == typeof(InventedDatumDemand).Assembly
        && !type.IsEnum
        && type != typeof(LevelRef);
}
