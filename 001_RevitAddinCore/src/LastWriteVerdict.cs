/*
 * Last write verdicts, where Verified equals RevitShowsLastWrite and NoLastWrite is zero.
 */
namespace RevitAddin.Core;

public enum LastWriteVerdict
{
    NoLastWrite,
    RevitShowsLastWrite,
    ChangedSinceLastWrite,
    Authored,
    Verified = RevitShowsLastWrite,
}
