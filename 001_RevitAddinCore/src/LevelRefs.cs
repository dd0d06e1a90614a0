using System.Reflection;

namespace RevitAddin.Core;

/// <summary>Structural discovery of the <see cref="LevelRef"/> carriers in an element's typed command (CPD-0055): the level holders - the direct holder's own ref properties and those of its one-level element lists - are found by reflection, no holder lists anywhere. Probes are cached per command type, mirroring NamedRuleChecks's discovery. Also surfaces when two commands carry the same references (the delta's coincidence gate).</summary>
public static class LevelRefs
{
    /// <summary>True when the two command records carry equal references in the same shapes - the gate the delta needs before splicing one payload's placements into the other's.</summary>
    public static bool Identical(IElementCommand a, IElementCommand b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        return SameReferences(a, b);
    }

    /// <summary>Every level the command holds: the direct holder's own refs, then its one-level element lists'.</summary>
    public static IReadOnlyList<LevelRef> All(IElementCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        List<LevelRef> references = [];
        Collect(command, references);
        return references;
    }

    private static void Collect(object value, List<LevelRef> references)
    {
        Probe probe = ProbeOf(value.GetType());
        foreach (PropertyInfo property in probe.Refs)
        {
            references.Add((LevelRef)property.GetValue(value)!);
        }

        foreach (PropertyInfo collection in probe.Lists)
        {
            // Each element is probed by its own runtime type, so nested lists are walked to any
            // depth. Order is own refs first, then list elements in enumeration order.
            foreach (object? element in (System.Collections.IEnumerable)collection.GetValue(value)!)
            {
                Collect(element!, references);
            }
        }
    }

    /// <summary>Equality of the references in place: same type, same carrier counts, equal refs pairwise; elements compare by their own references, never by content or membership.</summary>
    private static bool SameReferences(object a, object b)
    {
        // Differing runtime types never match, even with equal refs. The check also keeps a's
        // probe valid for b.
        if (a.GetType() != b.GetType())
        {
            return false;
        }

        Probe probe = ProbeOf(a.GetType());
        foreach (PropertyInfo property in probe.Refs)
        {
            LevelRef x = (LevelRef)property.GetValue(a)!, y = (LevelRef)property.GetValue(b)!;
            // Compares the stored fields rather than LevelRef.Equals, so the Uids must match
            // exactly, with null and empty treated alike. Two refs that Equals would call the same
            // story can still fail here.
            if (x.Name != y.Name || !string.Equals(x.Uid ?? string.Empty, y.Uid ?? string.Empty, StringComparison.Ordinal))
            {
                return false;
            }
        }

        foreach (PropertyInfo list in probe.Lists)
        {
            object?[] xs = [.. (System.Collections.IEnumerable)list.GetValue(a)!];
            object?[] ys = [.. (System.Collections.IEnumerable)list.GetValue(b)!];
            // The length check must come first: Zip stops at the shorter list, so a longer list
            // with a matching prefix would otherwise pass.
            if (xs.Length != ys.Length || xs.Zip(ys).Any(pair => !SameReferences(pair.First!, pair.Second!)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// One probe per type, shared across threads through the concurrent cache.
    /// </summary>
    private static Probe ProbeOf(Type type) => _probes.GetOrAdd(type, Build);

    private static Probe Build(Type type)
    {
        // Only direct LevelRef properties and enumerable properties are probed. A single nested
        // object that carries refs is not walked. Indexed properties are skipped because GetValue
        // would need arguments.
        PropertyInfo[] indexers = [.. type.GetProperties().Where(property => property.GetIndexParameters().Length == 0)];
        return new Probe(
            [.. indexers.Where(property => property.PropertyType == typeof(LevelRef))],
            [.. indexers.Where(property =>
            {
                Type? elementType = ElementTypeOf(property.PropertyType);
                return elementType is not null && Carries(elementType, []);
            })]);
    }

    private static Type? ElementTypeOf(Type type)
    {
        // String is IEnumerable<char>, so it is excluded to avoid treating text as a list.
        if (type == typeof(string))
        {
            return null;
        }

        // Append covers a property declared as IEnumerable<T> itself, which GetInterfaces does not
        // list.
        Type? enumerable = type.GetInterfaces().Append(type).FirstOrDefault(face =>
            face.IsGenericType && face.GetGenericTypeDefinition() == typeof(IEnumerable<>));
        return enumerable?.GetGenericArguments()[0];
    }

    /// <summary>A type carries level refs when its properties do, transitively through element and list element types.</summary>
    private static bool Carries(Type type, HashSet<Type> visiting) => visiting.Add(type) && type.GetProperties().Any(property =>
    {
        if (property.GetIndexParameters().Length != 0)
        {
            return false;
        }

        if (property.PropertyType == typeof(LevelRef))
        {
            return true;
        }

        Type? elementType = ElementTypeOf(property.PropertyType);
        // Recursion shares the visiting set, so a self-referencing element type ends with false
        // instead of looping.
        return elementType is not null && Carries(elementType, visiting);
    });

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<Type, Probe> _probes = new();

    private sealed record Probe(PropertyInfo[] Refs, PropertyInfo[] Lists);
}
