namespace RevitAddin;

/// <summary>The Library area's session settings: IFC export, drawings and the family library.</summary>
public sealed partial class App
{
    /// <summary>
    /// How long the agent's host family-library query may read the open document's families before
    /// it answers not_loaded instead of a short library (the library sweep posts the whole set later).
    /// </summary>
    internal static TimeSpan FamilyLibraryReadBudget { get; set; } = TimeSpan.FromSeconds(20);
}
