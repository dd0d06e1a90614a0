/*
 * Four save states; the default, SaveUnconfirmed, is distinct from NeverSaved and NotSaved.
 */
namespace RevitAddin.Core;

public enum DocumentSaveState
{
    SaveUnconfirmed,
    NeverSaved,
    NotSaved,
    SavedLocally,
}
