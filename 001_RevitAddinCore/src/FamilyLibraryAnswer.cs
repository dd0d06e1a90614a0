/*
 * Two answers; Complete is zero, so an unset answer reads as Complete.
 */
namespace RevitAddin.Core;

public enum FamilyLibraryAnswer
{
    Complete,
    NotLoaded,
}
