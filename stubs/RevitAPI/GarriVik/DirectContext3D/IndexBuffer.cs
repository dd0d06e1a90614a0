// Stand-in for Revit's API (Autodesk.Revit.DB.DirectContext3D): a block of index memory (unused when drawing points).
namespace Autodesk.Revit.DB.DirectContext3D;

public partial class IndexBuffer : IDisposable
{
    public IndexBuffer(int sizeInShortInts) { SizeInShortInts = sizeInShortInts; }
    public int SizeInShortInts { get; }
    public void Dispose() { }
}
