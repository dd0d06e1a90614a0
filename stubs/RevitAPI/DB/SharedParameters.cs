// Stand-in for Revit's API (Autodesk.Revit.DB): shared parameter files (Revit's tab-separated text),
// their groups and definitions.
using System.IO;

namespace Autodesk.Revit.DB;

public partial class DefinitionFile
{
    internal DefinitionFile(string path)
    {
        Filename = path;
        Groups = new DefinitionGroups(this);
        Load();
    }

    public string Filename { get; }
    public DefinitionGroups Groups { get; }
    internal List<(int Id, string Name)> GroupRows { get; } = new();
    internal List<SharedRow> ParamRows { get; } = new();

    private void Load()
    {
        foreach (string raw in File.ReadAllLines(Filename))
        {
            string[] f = raw.Split('\t');
            if (f[0] == "GROUP" && f.Length >= 3 && int.TryParse(f[1], out int id)) GroupRows.Add((id, f[2]));
            else if (f[0] == "PARAM" && f.Length >= 6 && Guid.TryParse(f[1], out Guid guid) && int.TryParse(f[5], out int group))
                ParamRows.Add(new SharedRow(guid, f[2], f[3], group, f.Length <= 6 || f[6] != "0", f.Length > 7 ? f[7] : string.Empty,
                    f.Length <= 8 || f[8] != "0", f.Length > 9 && f[9] == "1"));
        }
    }

    internal void Save()
    {
        var lines = new List<string>
        {
            "# This is a Revit shared parameter file.",
            "# Do not edit manually.",
            "*META\tVERSION\tMINVERSION",
            "META\t2\t1",
            "*GROUP\tID\tNAME",
        };
        lines.AddRange(GroupRows.Select(g => $"GROUP\t{g.Id}\t{g.Name}"));
        lines.Add("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE");
        lines.AddRange(ParamRows.Select(p => $"PARAM\t{p.Guid:D}\t{p.Name}\t{p.DataType}\t\t{p.Group}\t{(p.Visible ? 1 : 0)}\t{p.Description}\t{(p.UserModifiable ? 1 : 0)}\t{(p.HideWhenNoValue ? 1 : 0)}"));
        File.WriteAllLines(Filename, lines);
    }

    /// <summary>Revit's file names the data type (TEXT, LENGTH...); the API gives spec ids.</summary>
    internal static string FileTypeOf(ForgeTypeId spec)
        => spec == SpecTypeId.String.Text ? "TEXT" : spec == SpecTypeId.Int.Integer ? "INTEGER" : spec == SpecTypeId.Boolean.YesNo ? "YESNO"
            : spec == SpecTypeId.Length ? "LENGTH" : spec == SpecTypeId.Area ? "AREA" : spec == SpecTypeId.Volume ? "VOLUME"
            : spec == SpecTypeId.Angle ? "ANGLE" : spec == SpecTypeId.Number ? "NUMBER" : spec == SpecTypeId.Reference.Material ? "MATERIAL" : spec.TypeId;

    internal static ForgeTypeId SpecOf(string fileType) => fileType switch
    {
        "TEXT" => SpecTypeId.String.Text,
        "INTEGER" => SpecTypeId.Int.Integer,
        "YESNO" => SpecTypeId.Boolean.YesNo,
        "LENGTH" => SpecTypeId.Length,
        "AREA" => SpecTypeId.Area,
        "VOLUME" => SpecTypeId.Volume,
        "ANGLE" => SpecTypeId.Angle,
        "NUMBER" => SpecTypeId.Number,
        "MATERIAL" => SpecTypeId.Reference.Material,
        _ => new ForgeTypeId(fileType),
    };

    internal static StorageType StorageOf(ForgeTypeId spec)
        => spec == SpecTypeId.String.Text ? StorageType.String
            : spec == SpecTypeId.Int.Integer || spec == SpecTypeId.Boolean.YesNo ? StorageType.Integer
            : spec == SpecTypeId.Reference.Material ? StorageType.ElementId
            : StorageType.Double;
}

internal sealed record SharedRow(Guid Guid, string Name, string DataType, int Group, bool Visible, string Description, bool UserModifiable, bool HideWhenNoValue = false);

public partial class DefinitionGroups : IEnumerable<DefinitionGroup>
{
    private readonly DefinitionFile _file;
    internal DefinitionGroups(DefinitionFile file) => _file = file;

    public DefinitionGroup? get_Item(string name)
        => _file.GroupRows.Where(g => g.Name == name).Select(g => new DefinitionGroup(_file, g.Id, g.Name)).FirstOrDefault();

    public DefinitionGroup Create(string name)
    {
        if (get_Item(name) is not null) throw new Autodesk.Revit.Exceptions.ArgumentException($"The group '{name}' already exists.");
        int id = _file.GroupRows.Select(g => g.Id).DefaultIfEmpty(0).Max() + 1;
        _file.GroupRows.Add((id, name));
        _file.Save();
        return new DefinitionGroup(_file, id, name);
    }

    public int Size => _file.GroupRows.Count;
    public IEnumerator<DefinitionGroup> GetEnumerator() => _file.GroupRows.Select(g => new DefinitionGroup(_file, g.Id, g.Name)).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class DefinitionGroup
{
    private readonly DefinitionFile _file;
    private readonly int _id;

    internal DefinitionGroup(DefinitionFile file, int id, string name)
    {
        _file = file;
        _id = id;
        Name = name;
    }

    public string Name { get; }
    public Definitions Definitions => new(_file, _id);
}

public partial class Definitions : IEnumerable<Definition>
{
    private readonly DefinitionFile _file;
    private readonly int _group;

    internal Definitions(DefinitionFile file, int group)
    {
        _file = file;
        _group = group;
    }

    private IEnumerable<SharedRow> Rows => _file.ParamRows.Where(p => p.Group == _group);

    public Definition? get_Item(string name) => Rows.Where(p => p.Name == name).Select(Of).FirstOrDefault();

    public Definition Create(ExternalDefinitionCreationOptions option)
    {
        if (_file.ParamRows.Any(p => p.Name == option.Name && p.Group == _group))
            throw new Autodesk.Revit.Exceptions.ArgumentException($"The definition '{option.Name}' already exists.");
        Guid guid = option.GUID == Guid.Empty ? Guid.NewGuid() : option.GUID;
        if (_file.ParamRows.Any(p => p.Guid == guid)) throw new Autodesk.Revit.Exceptions.ArgumentException("The GUID is already used in the file.");
        var row = new SharedRow(guid, option.Name, DefinitionFile.FileTypeOf(option.GetDataType()), _group, option.Visible, option.Description, option.UserModifiable,
            option.HideWhenNoValue);
        _file.ParamRows.Add(row);
        _file.Save();
        return Of(row);
    }

    public int Size => Rows.Count();
    public bool Contains(Definition definition) => Rows.Any(r => r.Name == definition.Name);
    private Definition Of(SharedRow row)
        => new ExternalDefinition(row.Name, row.Guid) { DataType = DefinitionFile.SpecOf(row.DataType), Visible = row.Visible, File = _file };
    public IEnumerator<Definition> GetEnumerator() => Rows.Select(Of).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class ExternalDefinitionCreationOptions
{
    private ForgeTypeId _dataType;

    public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType)
    {
        Name = name;
        _dataType = dataType;
    }

    public string Name { get; set; }
    public Guid GUID { get; set; }
    public bool Visible { get; set; } = true;
    public bool UserModifiable { get; set; } = true;
    public bool HideWhenNoValue { get; set; }
    public string Description { get; set; } = string.Empty;
    public ForgeTypeId GetDataType() => _dataType;
    public void SetDataType(ForgeTypeId dataType) => _dataType = dataType;
}

public partial class ExternalDefinition
{
    internal ForgeTypeId DataType { get; init; } = SpecTypeId.String.Text;
    internal DefinitionFile? File { get; init; }
    public bool Visible { get; init; } = true;

    /// <summary>Kept in the shared parameter file's HIDEWHENNOVALUE column.</summary>
    public bool HideWhenNoValue
    {
        get => File?.ParamRows.FirstOrDefault(r => r.Guid == GUID)?.HideWhenNoValue ?? false;
        set
        {
            if (File is null) return;
            int index = File.ParamRows.FindIndex(r => r.Guid == GUID);
            if (index < 0) return;
            File.ParamRows[index] = File.ParamRows[index] with { HideWhenNoValue = value };
            File.Save();
        }
    }
    public override ForgeTypeId GetDataType() => DataType;
}

public abstract partial class Definition
{
    public abstract ForgeTypeId GetDataType();
    public virtual ForgeTypeId GetGroupTypeId() => GroupTypeId.Data;
}

public partial class InternalDefinition
{
    internal ForgeTypeId DataTypeId { get; init; } = new(string.Empty);
    internal ElementId ParameterElementId { get; init; } = ElementId.InvalidElementId;

    public override ForgeTypeId GetDataType()
        => !DataTypeId.Empty() ? DataTypeId
            : StorageType switch
            {
                StorageType.String => SpecTypeId.String.Text,
                StorageType.Integer => SpecTypeId.Int.Integer,
                StorageType.Double => SpecTypeId.Number,
                _ => new ForgeTypeId(string.Empty),
            };

    public ElementId Id => BuiltInParameter != BuiltInParameter.INVALID ? new ElementId(BuiltInParameter) : ParameterElementId;
    public bool VariesAcrossGroups => false;
}
