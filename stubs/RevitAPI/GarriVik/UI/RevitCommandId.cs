// Stand-in for Revit's API (Autodesk.Revit.UI): the id of a host command.
namespace Autodesk.Revit.UI;

public partial class RevitCommandId
{
    private RevitCommandId(string name, PostableCommand? postable) { Name = name; Postable = postable; }

    public string Name { get; }
    public PostableCommand? Postable { get; }
    public bool CanHaveBinding => true;

    public static RevitCommandId LookupPostableCommandId(PostableCommand command) => new("ID_" + command.ToString().ToUpperInvariant(), command);
}
