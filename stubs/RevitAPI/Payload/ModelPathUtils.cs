// Stand-in for Revit's API (Autodesk.Revit.DB): ModelPathUtils, converting between a model path and the path a user sees.
namespace Autodesk.Revit.DB;

public static partial class ModelPathUtils
{
    public static ModelPath ConvertUserVisiblePathToModelPath(string userVisiblePath)
    {
        if (string.IsNullOrEmpty(userVisiblePath))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The path is empty.");
        return new ModelPath(userVisiblePath);
    }

    public static string ConvertModelPathToUserVisiblePath(ModelPath path)
    {
        ArgumentNullException.ThrowIfNull(path);
        return path.UserVisiblePath;
    }
}

public partial class ModelPath
{
    internal ModelPath(string userVisiblePath) => UserVisiblePath = userVisiblePath;

    internal string UserVisiblePath { get; } = "";

    public bool Empty => UserVisiblePath.Length == 0;
}
