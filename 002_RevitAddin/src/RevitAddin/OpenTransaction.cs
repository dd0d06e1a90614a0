using Autodesk.Revit.DB;

namespace RevitAddin;

/// <summary>
/// What an MEP endpoint join reads from the transaction it runs in: the document and the ids the
/// join may merge away (they count as deletable when the pipe end is observed).
/// </summary>
internal struct OpenTransaction
{
    internal Document doc;
    internal IReadOnlySet<long>? mergeable;
}
