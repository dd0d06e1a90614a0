/*
 * Revit point cloud engine that gives out one PointStreamAccess per identifier, caching each one
 * in AccessObjects so a repeated request for the same identifier returns the same access object.
 */
using System.Collections.Generic;

namespace GarriVik {
  public class PointStreamEngine : Autodesk.Revit.DB.PointClouds.IPointCloudEngine {
    internal static readonly string EngineIdentifier = "PointStreamEngine";
    public Dictionary<string, PointStreamAccess> AccessObjects;

    public PointStreamEngine() {
      AccessObjects = new Dictionary<string, PointStreamAccess>();
    }

    public Autodesk.Revit.DB.PointClouds.IPointCloudAccess CreatePointCloudAccess(string identifier) {
      // Lookup uses the dictionary's default string comparer, so it is case-sensitive.
      if( AccessObjects.ContainsKey(identifier) )
        return AccessObjects[identifier];
      else
      {
        PointStreamAccess access = new PointStreamAccess(identifier);
        AccessObjects[identifier] = access;
        return access;
      }
    }

    public void Free()
    {
    }
  }
}
