namespace Autodesk.Revit.DB;
public partial class Point : GeometryObject { public XYZ Coord => XYZ.Zero; }
public partial class TriangleInShellComponent { public int VertexIndex0, VertexIndex1, VertexIndex2; }
public partial class TriangulatedShellComponent { public bool IsClosed => true; public bool IsValidObject => true; public int VertexCount => 0; public int TriangleCount => 0; public XYZ GetVertex(int i) => XYZ.Zero; public TriangleInShellComponent GetTriangle(int i) => new(); }
public partial class TriangulatedSolidOrShell { public int ShellComponentCount => 0; public TriangulatedShellComponent GetShellComponent(int i) => new(); }
public partial class SolidOrShellTessellationControls { }
public static partial class SolidUtils { public static TriangulatedSolidOrShell TessellateSolidOrShell(Solid s, SolidOrShellTessellationControls c) => new(); }
