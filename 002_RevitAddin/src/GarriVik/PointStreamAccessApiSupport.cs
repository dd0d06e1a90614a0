using System;

namespace GarriVik
{
    /// <summary>
    /// Which parts of Revit's point cloud query API the engine serves (a user setting).
    /// </summary>
    [Flags]
    public enum PointStreamAccessApiSupport
    {
        None = 0,
        Iterator = 1,
        IteratorWithDensity = 2
    }
}
