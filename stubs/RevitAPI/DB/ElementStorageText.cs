// Stand-in for Revit's API (Autodesk.Revit.DB): a text of the extensible storage an element holds (for the host's list).
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB;

public partial class Element
{
    internal IEnumerable<string> DescribeStorage()
    {
        foreach (Entity entity in StoredEntities)
        {
            yield return $"storage {entity.Schema?.SchemaName} {{{entity.SchemaGUID}}}";
            foreach (var (name, value) in entity.Values.OrderBy(p => p.Key, StringComparer.Ordinal))
                yield return $"  {name} = {Show(value)}";
        }
    }

    private static string Show(object? value) => value switch
    {
        null => "(none)",
        string s => "\"" + (s.Length > 200 ? s[..200] + "…" : s) + "\"",
        double d => d.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture),
        Entity e => $"entity of {e.Schema?.SchemaName}",
        System.Collections.IDictionary map => $"map of {map.Count}",
        System.Collections.IList list => $"list of {list.Count}",
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty,
    };
}
