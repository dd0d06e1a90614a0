using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace GarriVik
{
    // Extension methods to help with bounding boxes
    public static class BoundingBoxXyzExtensionMethods
    {
        /// <summary>
        /// Sets Min to +MaxValue and Max to -MaxValue, an inverted box, so the first
        /// ExpandToContain call makes it exactly that point.
        /// </summary>
        public static void Clear(this BoundingBoxXYZ bb)
        {
            var max = double.MaxValue;
            bb.Min = new XYZ(max, max, max);
            bb.Max = -bb.Min;
        }
        public static void ExpandToContain(this BoundingBoxXYZ bb, XYZ p)
        {
            bb.Min = new XYZ(Math.Min(bb.Min.X, p.X), Math.Min(bb.Min.Y, p.Y), Math.Min(bb.Min.Z, p.Z));
            bb.Max = new XYZ(Math.Max(bb.Max.X, p.X), Math.Max(bb.Max.Y, p.Y), Math.Max(bb.Max.Z, p.Z));
        }
        /// <summary>
        /// Enumerates pts six times; an empty sequence throws from Min/Max, so callers must pass at
        /// least one point.
        /// </summary>
        public static void ExpandToContain(this BoundingBoxXYZ bb, IEnumerable<XYZ> pts)
        {
            bb.ExpandToContain(new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)));
            bb.ExpandToContain(new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)));
        }

        /// <summary>
        /// Only the two corners are merged, which is enough because both boxes are axis-aligned in
        /// the same coordinates.
        /// </summary>
        public static void ExpandToContain(this BoundingBoxXYZ bb, BoundingBoxXYZ other)
        {
            bb.ExpandToContain(other.Min);
            bb.ExpandToContain(other.Max);
        }

    }

    public static class TransformUtils
    {

        /// <summary>
        /// Decomposes a transformation matrix into its rotation, scale, and translation components.
        /// </summary>
        /// <param name="transform">The transformation matrix to decompose.</param>
        /// <returns>A DecomposedTransform struct containing the rotation, scale, and translation components of the transformation matrix.</returns>
        public static DecomposedTransform DecomposeTransform(Transform transform) {
            // Reads a single uniform Scale, so non-uniform scaling of the basis vectors is not
            // represented in the result.
            var decomposed = new DecomposedTransform();

            // Extract scale (relative to Revit's scale 1:1)
            decomposed.Scale = transform.Scale;

            // Extract translation
            decomposed.Translation = transform.Origin;

            // Normalize basis vectors to remove scale component for rotation extraction
            var normalizedBasisX = transform.BasisX.Normalize();
            var normalizedBasisY = transform.BasisY.Normalize();
            var normalizedBasisZ = transform.BasisZ.Normalize();

            // Construct a rotation matrix
            double[,] m = new double[,] {
                { normalizedBasisX.X, normalizedBasisY.X, normalizedBasisZ.X },
                { normalizedBasisX.Y, normalizedBasisY.Y, normalizedBasisZ.Y },
                { normalizedBasisX.Z, normalizedBasisY.Z, normalizedBasisZ.Z }
            };

            // Calculate trace of the matrix
            double trace = m[0, 0] + m[1, 1] + m[2, 2];
            // Axis-angle from a rotation matrix: trace = 1 + 2cos(angle); for a 90 degree turn
            // about Z the trace is 1 and the angle is pi/2.
            double angle = Math.Acos(Math.Max(-1.0, Math.Min(1.0, (trace - 1) / 2)));
            double sin_theta = Math.Sin(angle);

            // Near 0 or pi the axis formula divides by a tiny sine, so this branch returns angle 0
            // about X near 0, and reads the axis from the symmetric part near pi.
            if (Math.Abs(sin_theta) < 1e-6)
            {
                if (angle < Math.PI / 2)
                {
                    // No rotation (or very small angle), return identity orientation
                    decomposed.Rotation = (XYZ.BasisX, 0);
                }
                else
                {
                    decomposed.Rotation = (HalfTurnAxis(m), angle);
                }
            } else
            {
                // Calculate axis of rotation
                XYZ axis = new XYZ(
                    (m[2, 1] - m[1, 2]) / (2 * sin_theta),  // x
                    (m[0, 2] - m[2, 0]) / (2 * sin_theta),  // y
                    (m[1, 0] - m[0, 1]) / (2 * sin_theta)   // z
                );

                decomposed.Rotation = (axis, angle); // Axis-angle representation
            }

            return decomposed;
        }

        private static XYZ HalfTurnAxis(double[,] m)
        {
            // For a half turn m = 2*n*n^T - I; read n from the row with the largest diagonal.
            int i = m[0, 0] >= m[1, 1] && m[0, 0] >= m[2, 2] ? 0 : (m[1, 1] >= m[2, 2] ? 1 : 2);
            double[] n = new double[3];
            n[i] = Math.Sqrt(Math.Max(0, (m[i, i] + 1) / 2));
            for (int j = 0; j < 3; j++)
                if (j != i) n[j] = (m[i, j] + m[j, i]) / (4 * n[i]);
            return new XYZ(n[0], n[1], n[2]).Normalize();
        }

        // Struct to hold the decomposed transformation components
        public struct DecomposedTransform
        {
            public DecomposedTransform(XYZ translation, (XYZ, double) rotation, double scale)
            {
                this.Translation = translation;
                this.Rotation = rotation;
                this.Scale = scale;
            }
            public XYZ Translation { get; set; }
            public (XYZ, double) Rotation { get; set; } // Axis and angle
            public double Scale { get; set; }
        }
    }

}
