namespace RevitAddin.Core;

using System.Globalization;

/// <summary>Reads a downloaded type catalog — the CSV a manufacturer ships beside a family.</summary>
/// <remarks>
/// <para>
/// The first non-blank row is the header. Its first column is the type name; any later column whose name before <c>##</c>
/// is <c>Width</c>, <c>Depth</c> or <c>Height</c> (case-insensitively) is a dimension, and the token after its second
/// <c>##</c> is that column's unit. A duplicate dimension column, a missing unit or an unknown unit is refused; other
/// columns are ignored.
/// </para>
/// <para>
/// Dimensions are converted to meters. A value ending in <c>'</c> is in feet whatever the column's unit; an empty cell
/// leaves that dimension absent.
/// </para>
/// </remarks>
public static class TypeCatalogReader
{
    // Decimal, not double, because the factors are exact decimals: 1 inch is exactly 2.54 centimeters.
    private static readonly Dictionary<string, decimal> MetersPerUnit = new(StringComparer.OrdinalIgnoreCase)
    {
        ["inches"] = 0.0254m,
        ["feet"] = 0.3048m,
        ["millimeters"] = 0.001m,
        ["centimeters"] = 0.01m,
        ["meters"] = 1m,
    };

    /// <summary>One type per non-blank row after the header, with its width, depth and height in meters.</summary>
    /// <exception cref="FormatException"><paramref name="text"/> cannot be read as a type catalog unambiguously.</exception>
    public static IReadOnlyList<LibraryFamilyType> Parse(string text)
    {
        // Only a leading BOM is removed. Splitting on '\n' plus trimming '\r' per line accepts
        // both LF and CRLF.
        string[] lines = text.TrimStart('\uFEFF').Split('\n');
        int headerLine = Array.FindIndex(lines, line => line.Trim().Length > 0);
        if (headerLine < 0)
        {
            return Array.Empty<LibraryFamilyType>();
        }

        // Line numbers in errors are 1-based file lines, blank lines included.
        List<DimensionColumn> columns = ReadHeader(SplitCells(lines[headerLine].TrimEnd('\r')), headerLine + 1);
        List<LibraryFamilyType> items = new();
        for (int index = headerLine + 1; index < lines.Length; index++)
        {
            string line = lines[index].TrimEnd('\r');
            if (line.Trim().Length == 0)
            {
                continue;
            }

            items.Add(ReadRow(SplitCells(line), columns, index + 1));
        }

        return items;
    }

    // A duplicate would give one dimension two values, so it is refused rather than guessed at.
    private static List<DimensionColumn> ReadHeader(List<string> cells, int lineNumber)
    {
        List<DimensionColumn> columns = new();
        HashSet<string> seen = new();
        // Column 0 is the type name, so it is never read as a dimension.
        for (int index = 1; index < cells.Count; index++)
        {
            // For example, "Width##length##millimeters" splits into three parts. The middle token
            // is ignored, and the unit is the third.
            string[] parts = cells[index].Split("##");
            string dimension = parts[0].Trim();
            if (!dimension.Equals("Width", StringComparison.OrdinalIgnoreCase)
                && !dimension.Equals("Depth", StringComparison.OrdinalIgnoreCase)
                && !dimension.Equals("Height", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Lowercased, so "Width" and "WIDTH" count as the same dimension.
            if (!seen.Add(dimension.ToLowerInvariant()))
            {
                throw new FormatException($"Type catalog line {lineNumber}: duplicate column '{cells[index]}'.");
            }

            string unit = parts.Length > 2 ? parts[2].Trim() : "";
            if (unit.Length == 0)
            {
                throw new FormatException($"Type catalog line {lineNumber}: column '{cells[index]}' is missing its unit.");
            }

            if (!MetersPerUnit.TryGetValue(unit, out decimal metersPerUnit))
            {
                throw new FormatException($"Type catalog line {lineNumber}: column '{cells[index]}' has unknown unit '{unit}'.");
            }

            // The dimension is stored lowercased to match the keys ReadRow's result lookups use.
            columns.Add(new DimensionColumn(index, dimension.ToLowerInvariant(), metersPerUnit));
        }

        return columns;
    }

    private static LibraryFamilyType ReadRow(List<string> cells, List<DimensionColumn> columns, int lineNumber)
    {
        string name = cells[0].Trim();
        if (name.Length == 0)
        {
            throw new FormatException($"Type catalog line {lineNumber}: the type name is empty.");
        }

        Dictionary<string, double?> values = new();
        foreach (DimensionColumn column in columns)
        {
            // A row too short for a dimension column is refused; extra trailing cells are ignored.
            if (column.Index >= cells.Count)
            {
                throw new FormatException($"Type catalog line {lineNumber}: missing the {column.Dimension} cell.");
            }

            string raw = cells[column.Index].Trim();
            if (raw.Length == 0)
            {
                values[column.Dimension] = null;
                continue;
            }

            // A trailing ' overrides the column unit. For example, "3'" in a millimeters column
            // gives 3 × 0.3048 = 0.9144 m.
            bool inFeet = raw.EndsWith('\'');
            // Float allows sign, decimal point, exponent and surrounding spaces, but no thousands
            // separator. A quoted "1,200" is refused.
            if (!decimal.TryParse(inFeet ? raw[..^1] : raw, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal value))
            {
                throw new FormatException($"Type catalog line {lineNumber}: {column.Dimension} '{raw}' is not a number.");
            }

            // The multiplication stays in decimal, and only the product becomes double. For
            // example, 100 millimeters gives exactly 0.1 before conversion.
            values[column.Dimension] = (double)(value * (inFeet ? MetersPerUnit["feet"] : column.MetersPerUnit));
        }

        // A dimension with no column and an empty cell both end up null.
        return new LibraryFamilyType(name, values.GetValueOrDefault("width"), values.GetValueOrDefault("depth"), values.GetValueOrDefault("height"));
    }

    /// <summary>Splits one CSV line: a cell in quotation marks is one cell, and a doubled quotation mark inside one is a literal <c>"</c>.</summary>
    private static List<string> SplitCells(string line)
    {
        List<string> cells = new();
        System.Text.StringBuilder cell = new();
        bool quoted = false;
        for (int index = 0; index < line.Length; index++)
        {
            char character = line[index];
            if (quoted)
            {
                if (character == '"' && index + 1 < line.Length && line[index + 1] == '"')
                {
                    cell.Append('"');
                    index++;
                }
                else if (character == '"')
                {
                    quoted = false;
                }
                else
                {
                    cell.Append(character);
                }
            }
            else if (character == '"' && cell.Length > 0 && index + 1 < line.Length && line[index + 1] == '"')
            {
                // A doubled quotation mark inside an unquoted cell is one literal quotation mark.
                cell.Append('"');
                index++;
            }
            else if (character == '"')
            {
                // Text after a closing quotation mark continues the same cell.
                quoted = true;
            }
            else if (character == ',')
            {
                cells.Add(cell.ToString());
                cell.Clear();
            }
            else
            {
                cell.Append(character);
            }
        }

        // The last cell is always added. A blank line gives one empty cell, and a trailing comma
        // gives a trailing empty cell.
        cells.Add(cell.ToString());
        return cells;
    }

    /// <summary>
    /// Index is the column's position in the header row, and rows are read at the same position.
    /// </summary>
    private sealed record DimensionColumn(int Index, string Dimension, decimal MetersPerUnit);
}
