/*
 * Immutable record that pairs a last-write verdict with its changed fields. Two shared instances
 * cover the verdicts that carry no changes, and ChangedSince builds the changed case.
 */
using System;
using System.Collections.Generic;

namespace RevitAddin.Core;

public sealed record LastWriteEvidence(
    LastWriteVerdict                    Verdict,
    IReadOnlyList<ChangedField>         ChangedFields)
{
    public IReadOnlyList<string>        FieldsNoLongerRead            { get; init; } = Array.Empty<string>();
    public bool                         RecordLostBehindAPostInFlight { get; init; }
    public bool                         PartialRoomRecord             { get; init; }

    public static LastWriteEvidence NoLastWrite             { get; } = new LastWriteEvidence(LastWriteVerdict.NoLastWrite, Array.Empty<ChangedField>());
    public static LastWriteEvidence RevitShowsLastWrite     { get; } = new LastWriteEvidence(LastWriteVerdict.RevitShowsLastWrite, Array.Empty<ChangedField>());

    /// <summary>
    /// A null fieldsNoLongerRead becomes an empty array, so this path never leaves
    /// FieldsNoLongerRead null.
    /// </summary>
    public static LastWriteEvidence ChangedSince(
        IReadOnlyList<ChangedField> changedFields,
        IReadOnlyList<string> fieldsNoLongerRead = null) =>
        new(LastWriteVerdict.ChangedSinceLastWrite, changedFields)
        { FieldsNoLongerRead = fieldsNoLongerRead ?? Array.Empty<string>() };

    /// <summary>
    /// True only for ChangedSinceLastWrite with at least one changed field, so ChangedSince with an
    /// empty list yields false.
    /// </summary>
    public bool ReverseReadPosts =>
        Verdict == LastWriteVerdict.ChangedSinceLastWrite && ChangedFields.Count > 0;
}
