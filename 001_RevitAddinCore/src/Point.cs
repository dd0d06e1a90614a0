namespace RevitAddin.Core;

/// <summary>
/// 2D 점을 나타내는 불변 구조체
/// </summary>
/// <param name="X">X 좌표</param>
/// <param name="Y">Y 좌표</param>
public readonly record struct PointXY(double X, double Y);

/// <summary>
/// 3D 점을 나타내는 불변 구조체
/// </summary>
/// <param name="X">X 좌표</param>
/// <param name="Y">Y 좌표</param>
/// <param name="Z">Z 좌표</param>
public readonly record struct PointXYZ(double X, double Y, double Z);
