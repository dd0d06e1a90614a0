using System;

namespace RevitAddin.Core;

// Orthonormal text-plane basis recovered from a Model Text element's face normal
// + text-up direction. Carried through resolution/reconciliation so the Revit
// adapter reproduces the Geometry pipeline's face/up/right orientation model.
// Right = Up × Normal fails for plan labels because text-up is perpendicular to
// the XOZ plan normal — an explicit basis is required.
public sealed record ModelTextBasis(
    PointXYZ Right,
    PointXYZ Up,
    PointXYZ Normal,
    bool IsVerticalUp,
    double YawRadians)
{
    private const double MinLength = 1e-9;
    private const double MinCross = 1e-6;
    private const double VerticalTolerance = 1e-6;

    // Returns null when normal or textUp is degenerate (zero/non-finite) so the
    // caller can fall back to its legacy orientation path instead of fabricating
    // geometry.
    public static ModelTextBasis? TryBuild(double nx, double ny, double nz, double ux, double uy, double uz)
    {
        if (!double.IsFinite(nx) || !double.IsFinite(ny) || !double.IsFinite(nz)
            || !double.IsFinite(ux) || !double.IsFinite(uy) || !double.IsFinite(uz))
        {
            return null;
        }

        var nLen = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        var uLen = Math.Sqrt(ux * ux + uy * uy + uz * uz);
        if (nLen <= MinLength || uLen <= MinLength)
        {
            return null;
        }

        double Nx = nx / nLen, Ny = ny / nLen, Nz = nz / nLen;
        double Ux = ux / uLen, Uy = uy / uLen, Uz = uz / uLen;

        // right = unit(textUp × normal); up = unit(normal × right).
        var rx = Uy * Nz - Uz * Ny;
        var ry = Uz * Nx - Ux * Nz;
        var rz = Ux * Ny - Uy * Nx;
        var rLen = Math.Sqrt(rx * rx + ry * ry + rz * rz);
        // With both inputs normalized, rLen is the sine of the angle between textUp and normal, so
        // this rejects near-parallel pairs where right has no defined direction.
        if (rLen <= MinCross)
        {
            return null;
        }
        rx /= rLen; ry /= rLen; rz /= rLen;

        // Up is recomputed rather than copied from textUp, so a tilted textUp is projected into
        // the face plane and the basis stays orthonormal. Example: normal (0,-1,0) and textUp
        // (0,0,1) give right (1,0,0) and up (0,0,1).
        var ox = Ny * rz - Nz * ry;
        var oy = Nz * rx - Nx * rz;
        var oz = Nx * ry - Ny * rx;
        var oLen = Math.Sqrt(ox * ox + oy * oy + oz * oz);
        if (oLen <= MinLength)
        {
            return null;
        }
        ox /= oLen; oy /= oLen; oz /= oLen;

        // Vertical-up means up is world +Z on an upright face. Only then does yaw, the XY heading
        // of right, carry meaning: right (0,1,0) gives π/2.
        var isVerticalUp = Math.Abs(ox) < VerticalTolerance
                           && Math.Abs(oy) < VerticalTolerance
                           && oz > 1.0 - VerticalTolerance
                           && Math.Abs(Nz) < VerticalTolerance;
        var yaw = isVerticalUp ? Math.Atan2(ry, rx) : 0.0;

        return new ModelTextBasis(
            new PointXYZ(rx, ry, rz),
            new PointXYZ(ox, oy, oz),
            new PointXYZ(Nx, Ny, Nz),
            isVerticalUp,
            yaw);
    }
}
