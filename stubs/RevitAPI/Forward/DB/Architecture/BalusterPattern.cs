// Stand-in for Revit's API (Autodesk.Revit.DB.Architecture): a railing type's baluster pattern and its balusters.
namespace Autodesk.Revit.DB.Architecture;

public partial class BalusterPattern
{
    private readonly List<BalusterInfo> _balusters = [new BalusterInfo()];

    public int GetBalusterCount() => _balusters.Count;

    public BalusterInfo GetBaluster(int index) => _balusters[index];
}

public partial class BalusterInfo
{
    /// <summary>Distance from the previous baluster, in feet; Revit's default is about 1 ft.</summary>
    public double DistanceFromPreviousOrSpace { get; set; } = 1.0;
}

public partial class BalusterPlacement
{
    /// <summary>The type's pattern, kept on the type so later reads see what was written.</summary>
    public BalusterPattern BalusterPattern
    {
        get
        {
            if (_type.Get<BalusterPattern>("BalusterPattern") is { } pattern) return pattern;
            pattern = new BalusterPattern();
            _type.Set("BalusterPattern", pattern);
            return pattern;
        }
    }
}
