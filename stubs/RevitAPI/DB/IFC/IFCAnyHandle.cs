// Stand-in for Revit's API (Autodesk.Revit.DB.IFC): a handle to an instance of an IFC file, its
// attributes read and written by name.
namespace Autodesk.Revit.DB.IFC;

public partial class IFCAnyHandle : IEquatable<IFCAnyHandle>
{
    internal IFCAnyHandle(IFCFile file, int id)
    {
        File = file;
        StepId = id;
    }

    internal IFCFile File { get; }
    public int StepId { get; }
    public int Id => StepId;
    public bool IsValidObject => File.Instances.ContainsKey(StepId);
    public string TypeName => File.Get(StepId).Type;

    public bool IsSubTypeOf(string typeName) => IfcSchema.IsSubTypeOf(TypeName, typeName);
    public bool IsTypeOf(string typeName) => string.Equals(TypeName, typeName, StringComparison.OrdinalIgnoreCase);

    private int IndexOf(string name)
    {
        string[] attributes = IfcSchema.Attributes(TypeName);
        int index = Array.FindIndex(attributes, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        if (index < 0) throw new Autodesk.Revit.Exceptions.ArgumentException($"{TypeName} has no attribute '{name}'.");
        return index;
    }

    public IFCData GetAttribute(string name)
    {
        IFCFile.Instance instance = File.Get(StepId);
        int index = IndexOf(name);
        return new IFCData(File, index < instance.Values.Length ? instance.Values[index] : null);
    }

    private void Put(string name, object? value)
    {
        IFCFile.Instance instance = File.Get(StepId);
        int index = IndexOf(name);
        if (IfcSchema.IsDerived(TypeName, name)) throw new Autodesk.Revit.Exceptions.ArgumentException($"{name} is derived.");
        if (instance.Values.Length <= index) instance.Values = instance.Values.Concat(new object?[index + 1 - instance.Values.Length]).ToArray();
        instance.Values[index] = value;
    }

    public void SetAttribute(string name, string value) => Put(name, value);
    public void SetAttribute(string name, int value) => Put(name, (long)value);
    public void SetAttribute(string name, double value) => Put(name, value);
    public void SetAttribute(string name, bool value) => Put(name, value);
    public void SetAttribute(string name, IFCLogical value) => Put(name, value switch { IFCLogical.True => true, IFCLogical.False => false, _ => new StepEnum("U") });
    public void SetAttribute(string name, IFCData value) => Put(name, value?.Raw);
    public void SetAttribute(string name, IFCAnyHandle value) => Put(name, value is null ? null : new StepRef(value.StepId));
    public void SetAttribute(string name, ISet<IFCAnyHandle> values) => Put(name, values.Select(v => (object?)new StepRef(v.StepId)).ToList());
    public void SetAttribute(string name, IList<IFCAnyHandle> values) => Put(name, values.Select(v => (object?)new StepRef(v.StepId)).ToList());
    public void SetAttribute(string name, IList<double> values) => Put(name, values.Select(v => (object?)v).ToList());
    public void SetAttribute(string name, IList<int> values) => Put(name, values.Select(v => (object?)(long)v).ToList());
    public void SetAttribute(string name, IList<string> values) => Put(name, values.Select(v => (object?)v).ToList());
    public void SetAttribute(string name, IList<IList<double>> values) => Put(name, values.Select(l => (object?)l.Select(v => (object?)v).ToList()).ToList());
    public void SetAttribute(string name, IList<IList<int>> values) => Put(name, values.Select(l => (object?)l.Select(v => (object?)(long)v).ToList()).ToList());

    public void Delete() => File.Delete(StepId);

    public bool Equals(IFCAnyHandle? other) => other is not null && ReferenceEquals(other.File, File) && other.StepId == StepId;
    public override bool Equals(object? obj) => obj is IFCAnyHandle other && Equals(other);
    public override int GetHashCode() => StepId;
    public override string ToString() => $"#{StepId}={TypeName}";
}
