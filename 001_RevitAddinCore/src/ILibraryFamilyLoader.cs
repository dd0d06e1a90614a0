namespace RevitAddin.Core;

/// <summary>The host side of library family loading: the families the project holds and loading more.</summary>
public interface ILibraryFamilyLoader
{
    /// <summary>The project's loaded families by name, each with its type names; null when no document is open.</summary>
    IReadOnlyDictionary<string, IReadOnlySet<string>>? ProjectFamilies();

    /// <summary>Loads the planned library families into the project.</summary>
    LibraryLoadOutcome Load(IReadOnlyList<LibraryFamilyLoad> loads);
}
