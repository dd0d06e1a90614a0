namespace RevitAddin;

/// <summary>
/// Watches the dialogs Revit raises while library families load: each one it cancels is counted,
/// and the last one is named, so a load can tell that a dialog refused it.
/// </summary>
internal interface ILibraryLoadGuard : IDisposable
{
    string CanceledDialogId { get; }

    int CanceledCount { get; }
}
