namespace RevitAddin.Core;

/// <summary>
/// Records that the native type with <c>NativeUniqueId</c> was allocated as
/// <c>AllocatedName</c> for the authored name <c>AuthoredName</c>.
/// </summary>
public sealed record CurtainPanelTypeAlias(string NativeUniqueId, string AllocatedName, string AuthoredName)
{
    /// <summary>
    /// The authored name while the type still has its id and allocated name; otherwise the
    /// current name.
    /// </summary>
    public string ReadName(string currentUniqueId, string currentName)
    {
        // The id and the allocated name must both match, compared ordinally. After a rename, or
        // for another type with the same name, the current name is returned.
        return NativeUniqueId == currentUniqueId && AllocatedName == currentName ? AuthoredName : currentName;
    }
}
