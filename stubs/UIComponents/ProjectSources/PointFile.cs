// Stand-in for the product UI library (UIComponents.ProjectSources): reads the extent of a point text file
// ("x y z [r g b]" per line, metres) into a PointCloudModel.
using System.Globalization;

namespace UIComponents.ProjectSources;

internal static class PointFile
{
    public static PointCloudModel? Read(string path)
    {
        if (!File.Exists(path)) return null;
        double[] min = { double.MaxValue, double.MaxValue, double.MaxValue };
        double[] max = { double.MinValue, double.MinValue, double.MinValue };
        int count = 0;
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            var parts = line.Split(new[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3) continue;
            for (int i = 0; i < 3; i++)
            {
                double v = double.Parse(parts[i], CultureInfo.InvariantCulture);
                min[i] = Math.Min(min[i], v);
                max[i] = Math.Max(max[i], v);
            }
            count++;
        }
        if (count == 0) return null;
        return new PointCloudModel
        {
            Name = Path.GetFileNameWithoutExtension(path),
            DataPath = Path.GetFullPath(path),
            Origin = new Vec3(min[0], min[1], min[2]),
            Length = new Vec3(max[0] - min[0], max[1] - min[1], max[2] - min[2]),
        };
    }
}
