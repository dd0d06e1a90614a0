/*
 * PointStreamIterator wraps a CLI point cloud query built from Revit's filter and an offset, and
 * forwards every ReadPoints call to it; PointStreamIteratorStub always reports zero points.
 */
using System;
using Autodesk.Revit.DB.PointClouds;

namespace GarriVik {
  public class PointStreamIterator : IPointSetIterator {
    private readonly CLI.PointCloudQuery _query;

    public PointStreamIterator(
      CLI.PointCloud pc,
      CLI.Vector3 offset,
      PointCloudFilter filter,
      double density
    ) {
      // Density variant: passes a fixed 22 and the reciprocal of density, e.g. density 4 gives
      // 0.25; density 0 gives infinity.
      _query = pc.createPointCloudQuery(
        new PointCloudQueryFilterAdapter(filter, offset),
        22,
        (float)(1f / density)
      );
    }

    public PointStreamIterator(
      CLI.PointCloud pc,
      CLI.Vector3 offset,
      PointCloudFilter filter,
      int maxLevel
    ) {
      // Level variant: passes the caller's maxLevel and 0 where the density variant passes the
      // reciprocal.
      _query = pc.createPointCloudQuery(
        new PointCloudQueryFilterAdapter(filter, offset),
        maxLevel,
        0f
      );
    }

    public void Free() {
    }

    public int ReadPoints(IntPtr buffer, int bufferSize) {
      return _query.readPoints(buffer, bufferSize);
    }
  }

  public class PointStreamIteratorStub : IPointSetIterator {
    public void Free() {
    }

    public int ReadPoints(IntPtr buffer, int bufferSize) {
      return 0;
    }
  }
}
