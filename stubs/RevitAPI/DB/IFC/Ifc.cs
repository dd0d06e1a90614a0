// Stand-in for Revit's API (Autodesk.Revit.DB.IFC): an IFC file in memory (instances with attributes),
// read from and written to STEP text (ISO 10303-21).
using System.Globalization;
using System.IO;
using System.Text;

namespace Autodesk.Revit.DB.IFC;

internal sealed record StepRef(int Id);
internal sealed record StepEnum(string Value);
internal sealed record StepTyped(string Type, object? Value);
internal sealed class StepDerived { internal static readonly StepDerived Value = new(); }

public partial class IFCFileModelOptions
{
    public string SchemaName { get; set; } = "IFC4";
}

public partial class IFCFileReadOptions
{
    public string FileName { get; set; } = string.Empty;
}

public partial class IFCFileWriteOptions
{
    public string FileName { get; set; } = string.Empty;
    public IFCFileFormat FileFormat { get; set; } = IFCFileFormat.Ifc;
}

public partial class IFCFile : IDisposable
{
    internal sealed class Instance
    {
        internal Instance(int id, string type, object?[] values)
        {
            Id = id;
            Type = type;
            Values = values;
        }

        internal int Id { get; }
        internal string Type { get; }
        internal object?[] Values { get; set; }
    }

    internal readonly SortedDictionary<int, Instance> Instances = new();
    private int _next = 1;
    private bool _closed;

    private IFCFile(string schema) => SchemaName = schema;

    internal string SchemaName { get; private set; }

    public static IFCFile Create(IFCFileModelOptions modelOptions) => new(modelOptions.SchemaName);

    public IFCAnyHandle CreateInstance(string typeName)
    {
        CheckOpen();
        IfcSchema.Entity entity = IfcSchema.Find(typeName) ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"'{typeName}' is not an entity of the schema.");
        if (entity.Abstract) throw new Autodesk.Revit.Exceptions.ArgumentException($"'{typeName}' is abstract.");
        string[] attributes = IfcSchema.Attributes(entity.Name);
        var values = new object?[attributes.Length];
        for (int i = 0; i < attributes.Length; i++) if (IfcSchema.IsDerived(entity.Name, attributes[i])) values[i] = StepDerived.Value;
        var instance = new Instance(_next++, entity.Name, values);
        Instances[instance.Id] = instance;
        return new IFCAnyHandle(this, instance.Id);
    }

    public IList<IFCAnyHandle> GetInstances(string typeName, bool includeSubTypes)
        => Instances.Values.Where(i => includeSubTypes ? IfcSchema.IsSubTypeOf(i.Type, typeName) : string.Equals(i.Type, typeName, StringComparison.OrdinalIgnoreCase))
            .Select(i => new IFCAnyHandle(this, i.Id)).ToList();

    internal Instance Get(int id) => Instances.TryGetValue(id, out Instance? instance) ? instance
        : throw new Autodesk.Revit.Exceptions.InvalidOperationException($"The instance #{id} is not in the file.");

    internal void Delete(int id) => Instances.Remove(id);

    public void Close() => _closed = true;
    public void Dispose() => Close();

    private void CheckOpen()
    {
        if (_closed) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The IFC file is closed.");
    }

    // ---- reading ----
    public void Read(IFCFileReadOptions readOptions)
    {
        CheckOpen();
        if (!File.Exists(readOptions.FileName)) throw new Autodesk.Revit.Exceptions.FileNotFoundException($"'{readOptions.FileName}' does not exist.");
        string text = File.ReadAllText(readOptions.FileName);
        int data = text.IndexOf("DATA;", StringComparison.Ordinal);
        if (!text.StartsWith("ISO-10303-21;", StringComparison.Ordinal) || data < 0)
            throw new Autodesk.Revit.Exceptions.ArgumentException($"'{readOptions.FileName}' is not a STEP file.");
        int schemaAt = text.IndexOf("FILE_SCHEMA(('", StringComparison.Ordinal);
        if (schemaAt >= 0) SchemaName = text[(schemaAt + 14)..text.IndexOf('\'', schemaAt + 14)];
        var reader = new StepReader(text, data + 5);
        while (reader.NextRecord(out int id, out string type, out List<object?> values))
        {
            Instances[id] = new Instance(id, IfcSchema.Spelling(type), values.ToArray());
            _next = Math.Max(_next, id + 1);
        }
    }

    // ---- writing ----
    public void Write(IFCFileWriteOptions writeOptions)
    {
        CheckOpen();
        var text = new StringBuilder();
        text.Append("ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION(('ViewDefinition [ReferenceView]'),'2;1');\n");
        text.Append(CultureInfo.InvariantCulture, $"FILE_NAME('{Path.GetFileName(writeOptions.FileName)}','{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss}',(''),(''),'','RevitAPI stand-in','');\n");
        text.Append(CultureInfo.InvariantCulture, $"FILE_SCHEMA(('{SchemaName.ToUpperInvariant()}'));\nENDSEC;\nDATA;\n");
        foreach (Instance instance in Instances.Values)
        {
            text.Append('#').Append(instance.Id.ToString(CultureInfo.InvariantCulture)).Append('=').Append(instance.Type.ToUpperInvariant()).Append('(');
            for (int i = 0; i < instance.Values.Length; i++)
            {
                if (i > 0) text.Append(',');
                WriteValue(text, instance.Values[i]);
            }
            text.Append(");\n");
        }
        text.Append("ENDSEC;\nEND-ISO-10303-21;\n");
        // Whatever FileFormat the write options carry, this stub writes plain STEP text in ASCII,
        // unlike Revit, which writes IfcXML or a zipped file when FileFormat asks for one.
        File.WriteAllText(writeOptions.FileName, text.ToString(), Encoding.ASCII);
    }

    private static void WriteValue(StringBuilder text, object? value)
    {
        switch (value)
        {
            case null: text.Append('$'); break;
            case StepDerived: text.Append('*'); break;
            case StepRef r: text.Append('#').Append(r.Id.ToString(CultureInfo.InvariantCulture)); break;
            case StepEnum e: text.Append('.').Append(e.Value).Append('.'); break;
            case bool b: text.Append(b ? ".T." : ".F."); break;
            case string s: text.Append('\'').Append(Escape(s)).Append('\''); break;
            case long l: text.Append(l.ToString(CultureInfo.InvariantCulture)); break;
            case double d:
                string number = d.ToString("R", CultureInfo.InvariantCulture);
                text.Append(number.Contains('.') || number.Contains('E') ? number : number + ".");
                break;
            case StepTyped t:
                text.Append(t.Type.ToUpperInvariant()).Append('(');
                WriteValue(text, t.Value);
                text.Append(')');
                break;
            case List<object?> list:
                text.Append('(');
                for (int i = 0; i < list.Count; i++)
                {
                    if (i > 0) text.Append(',');
                    WriteValue(text, list[i]);
                }
                text.Append(')');
                break;
            default: throw new Autodesk.Revit.Exceptions.InvalidOperationException($"A {value.GetType().Name} cannot be written to STEP.");
        }
    }

    /// <summary>STEP strings: quotes doubled, backslashes doubled, non-ASCII as \X2\hex\X0\.</summary>
    private static string Escape(string s)
    {
        var text = new StringBuilder();
        foreach (char c in s)
        {
            if (c == '\'') text.Append("''");
            else if (c == '\\') text.Append("\\\\");
            else if (c < 32 || c > 126) text.Append("\\X2\\").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture)).Append("\\X0\\");
            else text.Append(c);
        }
        return text.ToString();
    }

    private sealed class StepReader
    {
        private readonly string _text;
        private int _at;

        internal StepReader(string text, int start)
        {
            _text = text;
            _at = start;
        }

        internal bool NextRecord(out int id, out string type, out List<object?> values)
        {
            id = 0;
            type = string.Empty;
            values = new List<object?>();
            SkipSpace();
            if (_at >= _text.Length || _text[_at] != '#') return false;
            _at++;
            int start = _at;
            while (char.IsDigit(_text[_at])) _at++;
            id = int.Parse(_text[start.._at], CultureInfo.InvariantCulture);
            SkipSpace();
            Expect('=');
            SkipSpace();
            start = _at;
            while (char.IsLetterOrDigit(_text[_at]) || _text[_at] == '_') _at++;
            type = _text[start.._at];
            SkipSpace();
            values = (List<object?>)ReadList();
            SkipSpace();
            Expect(';');
            return true;
        }

        private void SkipSpace()
        {
            while (_at < _text.Length)
            {
                if (char.IsWhiteSpace(_text[_at])) _at++;
                else if (_text[_at] == '/' && _at + 1 < _text.Length && _text[_at + 1] == '*')
                {
                    int end = _text.IndexOf("*/", _at + 2, StringComparison.Ordinal);
                    _at = end < 0 ? _text.Length : end + 2;
                }
                else break;
            }
        }

        private void Expect(char c)
        {
            if (_at >= _text.Length || _text[_at] != c) throw new Autodesk.Revit.Exceptions.ArgumentException($"Malformed STEP text near offset {_at}.");
            _at++;
        }

        private object ReadList()
        {
            Expect('(');
            var list = new List<object?>();
            SkipSpace();
            if (_text[_at] == ')')
            {
                _at++;
                return list;
            }
            while (true)
            {
                SkipSpace();
                list.Add(ReadValue());
                SkipSpace();
                if (_text[_at] == ',') { _at++; continue; }
                Expect(')');
                return list;
            }
        }

        private object? ReadValue()
        {
            char c = _text[_at];
            switch (c)
            {
                case '$': _at++; return null;
                case '*': _at++; return StepDerived.Value;
                case '(': return ReadList();
                case '#':
                {
                    _at++;
                    int start = _at;
                    while (char.IsDigit(_text[_at])) _at++;
                    return new StepRef(int.Parse(_text[start.._at], CultureInfo.InvariantCulture));
                }
                case '.':
                {
                    int end = _text.IndexOf('.', _at + 1);
                    string value = _text[(_at + 1)..end];
                    _at = end + 1;
                    return value switch { "T" => true, "F" => false, _ => new StepEnum(value) };
                }
                case '\'': return ReadString();
            }
            if (char.IsLetter(c))
            {
                int start = _at;
                while (char.IsLetterOrDigit(_text[_at]) || _text[_at] == '_') _at++;
                string type = _text[start.._at];
                var inner = (List<object?>)ReadList();
                return new StepTyped(type, inner.Count == 1 ? inner[0] : inner);
            }
            {
                int start = _at;
                while (_at < _text.Length && (char.IsDigit(_text[_at]) || _text[_at] is '-' or '+' or '.' or 'E' or 'e')) _at++;
                string number = _text[start.._at];
                return number.Contains('.') || number.Contains('E') || number.Contains('e')
                    ? double.Parse(number, CultureInfo.InvariantCulture)
                    : long.Parse(number, CultureInfo.InvariantCulture);
            }
        }

        private string ReadString()
        {
            var text = new StringBuilder();
            _at++;
            while (true)
            {
                char c = _text[_at];
                if (c == '\'')
                {
                    if (_at + 1 < _text.Length && _text[_at + 1] == '\'') { text.Append('\''); _at += 2; continue; }
                    _at++;
                    return text.ToString();
                }
                if (c == '\\' && _text.AsSpan(_at).StartsWith("\\X2\\"))
                {
                    int end = _text.IndexOf("\\X0\\", _at, StringComparison.Ordinal);
                    string hex = _text[(_at + 4)..end];
                    for (int i = 0; i + 4 <= hex.Length; i += 4) text.Append((char)int.Parse(hex.AsSpan(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                    _at = end + 4;
                    continue;
                }
                if (c == '\\' && _at + 1 < _text.Length && _text[_at + 1] == '\\') { text.Append('\\'); _at += 2; continue; }
                text.Append(c);
                _at++;
            }
        }
    }
}
