// Stand-in for Revit's API (Autodesk.Revit.DB): the stand-in's own document file, a JSON text of
// the document's elements with their class, category, parameters, extensible storage and state.
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace Autodesk.Revit.DB;

internal static class DocumentFile
{
    internal const string Format = "RevitAPI-stand-in-document";
    internal const int Version = 1;
    private static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;

    internal static void Write(Document document, string path)
    {
        string? folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        string temp = path + ".saving";
        using (var stream = File.Create(temp))
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteString("format", Format);
            writer.WriteNumber("version", Version);
            writer.WriteString("revitVersion", document.Application.VersionNumber);
            writer.WriteString("title", document.Title);
            writer.WriteString("episode", document.Episode);
            writer.WriteBoolean("isFamilyDocument", document.IsFamilyDocument);
            writer.WriteNumber("nextElementId", document.NextElementId);
            writer.WriteStartArray("elements");
            foreach (Element element in document.AllElements.OrderBy(e => e.Id.Value))
            {
                writer.WriteStartObject();
                writer.WriteNumber("id", element.Id.Value);
                writer.WriteString("class", element.GetType().FullName);
                writer.WriteStartObject("data");
                foreach (var (key, value) in element.Data.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(key);
                    WriteValue(writer, value);
                }
                writer.WriteEndObject();
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        File.Move(temp, path, overwrite: true);
    }

    internal static Document Read(Autodesk.Revit.ApplicationServices.Application application, string path)
    {
        JsonDocument json;
        try
        {
            json = JsonDocument.Parse(File.ReadAllBytes(path));
        }
        catch (JsonException ex)
        {
            throw new Autodesk.Revit.Exceptions.CorruptModelException($"'{path}' is not a document file of this host: {ex.Message}");
        }
        using (json)
        {
            JsonElement root = json.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("format", out JsonElement format) || format.GetString() != Format)
                throw new Autodesk.Revit.Exceptions.CorruptModelException($"'{path}' is not a document file of this host.");
            string full = Path.GetFullPath(path);
            var document = new Document(application, Path.GetFileNameWithoutExtension(full), full,
                root.GetProperty("episode").GetString() ?? Guid.NewGuid().ToString("D"))
            {
                IsFamilyDocument = root.TryGetProperty("isFamilyDocument", out JsonElement family) && family.GetBoolean(),
            };
            Assembly assembly = typeof(Document).Assembly;
            foreach (JsonElement item in root.GetProperty("elements").EnumerateArray())
            {
                string className = item.GetProperty("class").GetString()!;
                Type type = assembly.GetType(className)
                    ?? throw new Autodesk.Revit.Exceptions.CorruptModelException($"Unknown element class '{className}' in '{path}'.");
                var element = (Element)Activator.CreateInstance(type, nonPublic: true)!;
                element.Id = new ElementId(item.GetProperty("id").GetInt64());
                foreach (JsonProperty property in item.GetProperty("data").EnumerateObject())
                    element.Data[property.Name] = ReadValue(property.Value);
                document.Restore(element);
            }
            if (root.TryGetProperty("nextElementId", out JsonElement next) && next.GetInt64() > document.NextElementId)
                document.NextElementId = next.GetInt64();
            document.RegenerateSpatialElements();
            return document;
        }
    }

    // ---- values ----
    internal static void WriteValue(Utf8JsonWriter writer, object? value)
    {
        switch (value)
        {
            case null: writer.WriteNullValue(); break;
            case string s: writer.WriteStringValue(s); break;
            case bool b: writer.WriteBooleanValue(b); break;
            case double d: writer.WriteNumberValue(d); break;
            case int i: Tagged(writer, "int", () => writer.WriteNumberValue(i)); break;
            case long l: Tagged(writer, "long", () => writer.WriteNumberValue(l)); break;
            case float f: Tagged(writer, "float", () => writer.WriteNumberValue(f)); break;
            case Guid g: Tagged(writer, "guid", () => writer.WriteStringValue(g.ToString("D"))); break;
            case DateTime t: Tagged(writer, "date", () => writer.WriteStringValue(t.ToString("O", Invariant))); break;
            case ElementId id: Tagged(writer, "id", () => writer.WriteNumberValue(id.Value)); break;
            case XYZ p:
                Tagged(writer, "xyz", () =>
                {
                    writer.WriteStartArray();
                    writer.WriteNumberValue(p.X);
                    writer.WriteNumberValue(p.Y);
                    writer.WriteNumberValue(p.Z);
                    writer.WriteEndArray();
                });
                break;
            case Enum e:
                writer.WriteStartObject();
                writer.WriteString("$t", "enum");
                writer.WriteString("type", e.GetType().FullName);
                writer.WriteString("v", e.ToString());
                writer.WriteEndObject();
                break;
            case ParameterSlot slot:
                writer.WriteStartObject();
                writer.WriteString("$t", "param");
                writer.WriteString("key", slot.Key);
                writer.WriteString("name", slot.Name);
                writer.WriteString("storage", slot.StorageType.ToString());
                writer.WritePropertyName("value");
                WriteValue(writer, slot.Value);
                writer.WriteBoolean("readOnly", slot.ReadOnly);
                writer.WriteString("builtIn", slot.BuiltIn.ToString());
                writer.WriteString("guid", slot.Guid.ToString("D"));
                if (slot.UnitTypeId is not null) writer.WriteString("unit", slot.UnitTypeId);
                writer.WriteEndObject();
                break;
            case IStoredValue stored:
                writer.WriteStartObject();
                writer.WriteString("$t", "obj");
                writer.WriteString("type", stored.GetType().FullName);
                writer.WritePropertyName("v");
                stored.WriteStored(writer);
                writer.WriteEndObject();
                break;
            case Array array:
                writer.WriteStartObject();
                writer.WriteString("$t", "array");
                writer.WriteString("of", array.GetType().GetElementType()!.FullName);
                writer.WriteStartArray("v");
                foreach (object? item in array) WriteValue(writer, item);
                writer.WriteEndArray();
                writer.WriteEndObject();
                break;
            default:
                throw new NotSupportedException($"The stand-in cannot store a {value.GetType().FullName} in a document file.");
        }
    }

    private static void Tagged(Utf8JsonWriter writer, string tag, Action writeValue)
    {
        writer.WriteStartObject();
        writer.WriteString("$t", tag);
        writer.WritePropertyName("v");
        writeValue();
        writer.WriteEndObject();
    }

    internal static object? ReadValue(JsonElement json)
    {
        switch (json.ValueKind)
        {
            case JsonValueKind.Null: return null;
            case JsonValueKind.String: return json.GetString();
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            case JsonValueKind.Number: return json.GetDouble();
            case JsonValueKind.Object: break;
            default: throw new Autodesk.Revit.Exceptions.CorruptModelException($"Unexpected value {json} in a document file.");
        }
        string tag = json.GetProperty("$t").GetString()!;
        JsonElement v = json.TryGetProperty("v", out JsonElement found) ? found : default;
        switch (tag)
        {
            case "int": return v.GetInt32();
            case "long": return v.GetInt64();
            case "float": return v.GetSingle();
            case "guid": return Guid.Parse(v.GetString()!);
            case "date": return DateTime.Parse(v.GetString()!, Invariant, System.Globalization.DateTimeStyles.RoundtripKind);
            case "id": return new ElementId(v.GetInt64());
            case "xyz": return new XYZ(v[0].GetDouble(), v[1].GetDouble(), v[2].GetDouble());
            case "enum":
                return Enum.Parse(ResolveType(json.GetProperty("type").GetString()!), v.GetString()!);
            case "param":
                return new ParameterSlot(
                    json.GetProperty("key").GetString()!,
                    json.GetProperty("name").GetString()!,
                    Enum.Parse<StorageType>(json.GetProperty("storage").GetString()!),
                    ReadValue(json.GetProperty("value")),
                    json.GetProperty("readOnly").GetBoolean(),
                    Enum.TryParse(json.GetProperty("builtIn").GetString(), out BuiltInParameter builtIn) ? builtIn : BuiltInParameter.INVALID,
                    Guid.Parse(json.GetProperty("guid").GetString()!),
                    json.TryGetProperty("unit", out JsonElement unit) ? unit.GetString() : null);
            case "obj":
            {
                Type type = ResolveType(json.GetProperty("type").GetString()!);
                MethodInfo read = type.GetMethod("ReadStored", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                    ?? throw new Autodesk.Revit.Exceptions.CorruptModelException($"{type.FullName} cannot be read back.");
                return read.Invoke(null, new object[] { v });
            }
            case "array":
            {
                Type itemType = ResolveType(json.GetProperty("of").GetString()!);
                var items = v.EnumerateArray().Select(ReadValue).ToList();
                Array array = Array.CreateInstance(itemType, items.Count);
                for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                return array;
            }
            default:
                throw new Autodesk.Revit.Exceptions.CorruptModelException($"Unknown value tag '{tag}' in a document file.");
        }
    }

    private static Type ResolveType(string name)
        => typeof(Document).Assembly.GetType(name) ?? Type.GetType(name)
           ?? throw new Autodesk.Revit.Exceptions.CorruptModelException($"Unknown type '{name}' in a document file.");
}
