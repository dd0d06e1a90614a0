namespace RevitAddin.Core;

/// <summary>The host side of the uid refresh: probes an element's uid carrier and commits refreshes.</summary>
public interface IUidStampWriter
{
    /// <summary>Whether the element can take the refreshed uid, or why not.</summary>
    UidStampTarget Probe(UidRefresh refresh);

    /// <summary>Writes the refreshes together, in one transaction.</summary>
    UidWriteOutcome Write(IReadOnlyList<UidRefresh> refreshes);
}
