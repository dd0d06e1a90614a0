using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// What <c>RevitNativePreservation.CollectPaintedFace</c> works on while it walks an element's faces:
/// the document and the element read, and the painted faces recorded so far.
/// </summary>
internal struct PaintedFaceScan
{
    internal Document document;
    internal Element element;
    internal List<PaintedFace> painted;
}
