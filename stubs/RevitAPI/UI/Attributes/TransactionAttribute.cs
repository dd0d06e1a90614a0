// Stand-in for Revit's API (Autodesk.Revit.Attributes): how the host wraps a command in transactions.
namespace Autodesk.Revit.Attributes;

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public partial class TransactionAttribute : Attribute
{
    public TransactionAttribute(TransactionMode mode) => Mode = mode;

    public TransactionMode Mode { get; }
}
