/*
 * Exposes a streamed point cloud to Revit's point cloud engine through IPointCloudAccess.
 * PointStreamAccess creates a CLI.PointCloud on demand from a model and project source, keeps its
 * extents, center and local-to-project transform, and gives Revit iterators over it, or stub
 * iterators when no cloud or API support is available. The CLI cloud's coordinates are relative to
 * a reference position, so that offset is added to extents, filter tests, iterators and queries.
 * PointCloudQueryFilterAdapter turns CLI cell and point tests into calls on Revit's
 * PointCloudFilter. Static settings select the iterator API and set the level and spacing used for
 * reads.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;
using CLI;
using Logging;
using System;
using UIComponents;
using UIComponents.ProjectSources;
using Point = Autodesk.Revit.DB.Point;

namespace GarriVik
{
    /// <summary>
    /// Shifts CLI coordinates by the reference offset before calling Revit's filter; it reuses the
    /// same CloudPoint and corner fields for every test.
    /// </summary>
    public class PointCloudQueryFilterAdapter : IPointFilter
    {
        CloudPoint _cloudPoint;
        XYZ _min;
        XYZ _max;
        PointCloudFilter _filter;
        Vector3 _offset;
        public PointCloudQueryFilterAdapter(PointCloudFilter filter, Vector3 offset)
        {
            _filter = filter;
            _offset = offset;
        }

        public CellTestResult TestCell(BoundingBox box)
        {
            _min = (box.mMin + _offset).ToXYZ();
            _max = (box.mMax + _offset).ToXYZ();

            // The Revit result is cast to the CLI enum by its numeric value.
            return (CLI.CellTestResult)_filter.TestCell(_min, _max);
        }

        public bool TestPoint(Vector3 pos)
        {
            // Example: pos (1,2,3) with offset (100,0,0) is tested as (101,2,3), narrowed to
            // float.
            _cloudPoint.X = (float)(pos.X + _offset.X);
            _cloudPoint.Y = (float)(pos.Y + _offset.Y);
            _cloudPoint.Z = (float)(pos.Z + _offset.Z);

            return _filter.TestPoint(_cloudPoint);
        }
    }

    public class PointStreamAccess : IPointCloudAccess
    {
        CLI.PointCloud m_pointcloud = null;

        // public constructor(s)
        public PointStreamAccess(string identifier)
        {
            m_identifier = identifier;
        }


        // Api support 

        public static PointStreamAccessApiSupport PointStreamAccessApiSupport { get; set; }

        public static float PointStreamAccessSpacing { get; set; }
        public static Int32 PointStreamAccessMaxLevel { get; set; }


        // PointCloudAccessDelegate backings
        public void UpdateExtents()
        {
            try
            {
                var ext = m_modelBoundingBox;
                var offset = new Vector3(0, 0, 0);
                if (m_pointcloud != null)
                {
                    ext = m_pointcloud.boundingBox();
                    offset = m_pointcloud.referencePosition();
                }

                m_min = (ext.mMin + offset).ToXYZ();
                m_max = (ext.mMax + offset).ToXYZ();
                m_center = (ext.center() + offset).ToXYZ();
            }
            catch (Exception ex)
            {
                LoggingSentry.CaptureExceptionAndMessageOnce(ex, "3F0B9E07-17AE-4DB1-8BEF-30EEF6A646D8");
            }
        }

        // Create a new iterator with the given point cloud filter and point level of  detail
        public IPointSetIterator CreatePointSetIterator(PointCloudFilter rFilter, double density, ElementId viewId)
        {
            try
            {
                if (m_pointcloud != null)
                {
                    if (PointStreamAccessApiSupport.HasFlag(PointStreamAccessApiSupport.IteratorWithDensity))
                    {
                        return new PointStreamIterator(m_pointcloud, m_pointcloud.referencePosition(), rFilter, density);
                    } 
                    else if (PointStreamApp.Instance.LicensedProduct.LicenseValid != LicenseCheckResult.license_invalid)
                    {
                        return new PointStreamIterator(m_pointcloud, m_pointcloud.referencePosition(), rFilter, 0);
                    }
                }

                return new PointStreamIteratorStub();
            }
            catch (Exception ex)
            {
                LoggingSentry.CaptureExceptionAndMessageOnce(ex, "57BE8AFD-0E3B-4A8A-95CB-76A6B13377D6");
                return new PointStreamIteratorStub();
            }
        }

        // Create a new iterator with the given point cloud filter and point level of  detail
        public IPointSetIterator CreatePointSetIterator(PointCloudFilter rFilter, ElementId viewId)
        {
            try
            {
                if (m_pointcloud != null)
                {
                    if (PointStreamAccessApiSupport.HasFlag(PointStreamAccessApiSupport.Iterator))
                    {
                        return new PointStreamIterator(m_pointcloud, m_pointcloud.referencePosition(), rFilter, PointStreamAccessMaxLevel);
                    } 
                    else if (PointStreamApp.Instance.LicensedProduct.LicenseValid != LicenseCheckResult.license_invalid)
                    {
                        return new PointStreamIterator(m_pointcloud, m_pointcloud.referencePosition(), rFilter, 0);
                    }
                }

                return new PointStreamIteratorStub();
            }
            catch (Exception ex)
            {
                LoggingSentry.CaptureExceptionAndMessageOnce(ex, "E9B539E1-19B1-40AC-8DB4-FAF5093B89D8");
                return new PointStreamIteratorStub();
            }
        }

        public void Free()
        {
        }

        /// <summary>
        /// Creates the cloud only once; if creation returns null, a later call tries again.
        /// </summary>
        public void InitPointCloud(PointCloudModel pcm, ProjectSource src)
        {
            if (m_pointcloud == null)
                m_pointcloud = CreatePointCloud(pcm, src);
        }

        /// <summary>
        /// Clearing the field lets InitPointCloud build a new cloud afterwards.
        /// </summary>
        internal void ReleasePointCloud()
        {
            m_pointcloud?.Dispose();
            m_pointcloud = null;
        }




        /// <summary>
        /// Stores the transform and a model box scaled from metres before the location check, so
        /// extents have a fallback even when null is returned. For example, origin (1,2,3) m with
        /// length (10,10,5) m spans (1,2,3) to (11,12,8), each multiplied by ScaleMetersToFeet.
        /// </summary>
        public CLI.PointCloud CreatePointCloud(PointCloudModel pcm, ProjectSource src)
        {
            m_trafoLocalToProject = pcm.TrafoLocalToProject.ToTransform();
            var min = pcm.Origin.ToVector3() * Globals.ScaleMetersToFeet;
            var max = min + pcm.Length.ToVector3() * Globals.ScaleMetersToFeet;
            m_modelBoundingBox = new BoundingBox(min, max);

            CLI.Location pointcloudLocation = src.GetLocationObject(pcm);
            if (pointcloudLocation == null)
            {
                return null;
            }

            try
            {
                return new CLI.PointCloud(PointStreamApp.Instance.m_renderCache, pointcloudLocation, m_identifier, Globals.ScaleMetersToFeet);
            }
            catch (Exception e)
            {
                LoggingSentry.CaptureException(e);
                return null;
            }
        }


        // overrides of interface

        public PointCloudColorEncoding GetColorEncoding()
        {
            return PointCloudColorEncoding.None;
        }

        public Outline GetExtent()
        {
            // Before UpdateExtents has set the corners, this is a zero-size outline at the origin.
            return new Autodesk.Revit.DB.Outline(m_min ?? XYZ.Zero, m_max ?? XYZ.Zero);
        }

        public string GetName()
        {
            return m_identifier;
        }

        Transform m_trafoLocalToProject = null;
        public Transform GetTrafoLocalToProjectInMeters()
        {
            return m_trafoLocalToProject ?? Transform.Identity;
        }

        /// <summary>
        /// Copies the transform and scales only its origin; an origin of (2,0,0) becomes
        /// (2·ScaleMetersToFeet,0,0), and the rotation is unchanged.
        /// </summary>
        public Transform GetTrafoLocalToProjectInFeet()
        {
            var tmp = new Transform(m_trafoLocalToProject ?? Transform.Identity);
            tmp.Origin *= Globals.ScaleMetersToFeet;
            return tmp;
        }

        XYZ m_center = null;
        /// <summary>
        /// The offset reported to Revit is the center of the extents computed by UpdateExtents.
        /// </summary>
        public XYZ GetOffset()
        {
            try
            {
                return m_center ?? XYZ.Zero;
            }
            catch (Exception e)
            {
                LoggingSentry.CaptureExceptionAndMessageOnce(e, "6EBC78B5-247E-4395-A20B-F74C25FBE4DD");
                return XYZ.Zero;
            }
        }

        BoundingBox m_modelBoundingBox = null;
        XYZ m_max = null;
        XYZ m_min = null;

        string m_identifier;

        /// <summary>
        /// Reporting 1.0 means Revit reads the returned coordinates as feet.
        /// </summary>
        public double GetUnitsToFeetConversionFactor()
        {
            return 1.0;
        }

        /// <summary>
        /// A buffer size of exactly 100 writes the eight corners of the extent box. Bits 1, 2 and 4
        /// of the index pick max over min for X, Y and Z, so i=5 gives (maxX, minY, maxZ). It
        /// returns 8.
        /// </summary>
        public unsafe int ReadPoints(PointCloudFilter rFilter, ElementId viewId, IntPtr buffer, int nBufferSize)
        {
            try
            {
                // internal test 
                if (nBufferSize == 100)
                {
                    var min = m_min ?? XYZ.Zero;
                    var max = m_max ?? XYZ.Zero;

                    var p = (CloudPoint*)buffer.ToPointer();

                    int i = 0;
                    for (; i < nBufferSize && i < 8; ++i)
                    {
                        p[i].X = ((i & 1) == 0) ? (float)min.X : (float)max.X;
                        p[i].Y = ((i & 2) == 0) ? (float)min.Y : (float)max.Y;
                        p[i].Z = ((i & 4) == 0) ? (float)min.Z : (float)max.Z;
                        p[i].Color = 255;
                    }
                    return i;
                }

                // should not be called - streamed iterator is used instead
                // the test case above is for internal testing purposes called by the stream buffer inside a host
                // so a test-case is implemented to getting a valid bounding box results
                if (m_pointcloud != null)
                {
                    // Otherwise the cloud is queried through the filter adapter at the configured
                    // level and spacing, and the count written is returned. A missing cloud or an
                    // exception returns 0.
                    Vector3 offset = m_pointcloud.referencePosition();

                    var pq = m_pointcloud.createPointCloudQuery(
                        new PointCloudQueryFilterAdapter(rFilter, offset),
                        PointStreamAccessMaxLevel,
                        PointStreamAccessSpacing);

                    return pq.readPoints(buffer, nBufferSize);
                }
            }
            catch (Exception e)
            {
                LoggingSentry.CaptureExceptionAndMessageOnce(e, "29B8468B-D46F-4C05-8C30-EC4B792A1AE3");
            }

            return 0;
        }
    }
}
