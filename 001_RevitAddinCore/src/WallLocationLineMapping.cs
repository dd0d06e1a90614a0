using System;

namespace RevitAddin.Core;

/// <summary>
/// The named locations a wall's location line can be drawn along, in Revit's index order, and where
/// each sits relative to the wall's finish faces.
/// </summary>
public static class WallLocationLineMapping
{
    /// <summary>
    /// The array position is Revit's location line index; ToRevitIndex, FromRevitIndex and the
    /// FinishFaceOffset arms all depend on this order.
    /// </summary>
    private static readonly string[] References =
    [
        "wall_centerline",
        "core_centerline",
        "finish_face_exterior",
        "finish_face_interior",
        "core_face_exterior",
        "core_face_interior",
    ];

    public static string DefaultReference => References[0];

    /// <summary>
    /// How far the location line sits from the named finish face ("exterior" or "interior"), positive
    /// toward the wall's interior. NaN for any other face or an unknown index.
    /// </summary>
    public static double FinishFaceOffset(int locationLineIndex, double wallWidth, string face, double exteriorShellWidth = 0.0, double interiorShellWidth = 0.0)
    {
        if (face != "exterior" && face != "interior")
        {
            return double.NaN;
        }

        // These values measure from the exterior finish face, toward the interior. Example: width
        // 0.3 with shells 0.05 exterior and 0.1 interior gives 0.15 for index 0 and 0.125 for
        // index 1.
        var fromInterior = locationLineIndex switch
        {
            0 => wallWidth / 2.0,
            1 => exteriorShellWidth + (wallWidth - exteriorShellWidth - interiorShellWidth) / 2.0,
            2 => 0.0,
            3 => wallWidth,
            4 => exteriorShellWidth,
            5 => wallWidth - interiorShellWidth,
            _ => double.NaN,
        };

        // For the interior face the width is subtracted, so index 0 at width 0.3 gives -0.15; an
        // unknown index stays NaN.
        return face == "exterior" ? fromInterior : fromInterior - wallWidth;
    }

    /// <summary>
    /// Unknown indices fall back to wall_centerline here, whereas FromRevitIndex returns null for
    /// them.
    /// </summary>
    public static string ToDslReference(int locationLineIndex) => locationLineIndex switch
    {
        1 => "core_centerline",
        2 => "finish_face_exterior",
        3 => "finish_face_interior",
        4 => "core_face_exterior",
        5 => "core_face_interior",
        _ => "wall_centerline",
    };

    /// <summary>
    /// The lookup is case-sensitive. IndexOf returns -1 for null or unknown names, and the clamp
    /// turns that into 0 (wall_centerline).
    /// </summary>
    public static int ToRevitIndex(string? locationLineRef) => Math.Max(0, Array.IndexOf(References, locationLineRef));

    public static string? FromRevitIndex(int index) => index >= 0 && index < References.Length ? References[index] : null;
}
