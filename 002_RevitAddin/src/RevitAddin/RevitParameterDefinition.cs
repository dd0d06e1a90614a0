using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// External-definition fence shared by the schedule writers. A parameter id
/// counts as built-in only when it is negative, not -1, and defined in
/// <see cref="BuiltInParameter"/>. Membership is checked by value.
/// </summary>
internal static class RevitParameterDefinition
{
    internal static bool CanRead(Parameter parameter)
    {
        long id = parameter.Id.Value;
        // The range test runs before the long is cast to the int-backed enum, so a value outside
        // int cannot wrap into a defined member. -1 is the invalid element id and never counts as
        // built-in.
        bool builtIn =
            id is >= int.MinValue and < 0 and not -1 &&
            Enum.IsDefined((BuiltInParameter)id);
        return NativeReferenceToken.CanReadParameterDefinition(id, builtIn);
    }
}
