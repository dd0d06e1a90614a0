using System;
using System.Collections.Generic;

namespace RevitAddin.Core;

/// <summary>One stamped binding identity read live from a document: a potential
/// repair target. <see cref="Baseline"/> is the stamp's raw value when the target
/// was observed.</summary>
public sealed record IdentityStampTarget(
    ElementBindingIdentity Identity,
    string Kind,
    string DocumentKey,
    long ElementId,
    string? UniqueId,
    IdentityStampValues Baseline)
{
    /// <summary>
    /// Owner and Uid are not positional, so Deconstruct never yields them. These fields still feed
    /// the record's generated Equals and GetHashCode, so targets that differ only in Owner or Uid
    /// are unequal.
    /// </summary>
    readonly IdentityStampOwner? _owner;
    readonly string? _uid;

    /// <summary>SourceName of the stamped binding.</summary>
    public string SourceName => Identity.SourceName;

    /// <summary>The owner whose scoped collection the identity was read from, or
    /// null when the observing snapshot could not attribute it.</summary>
    public IdentityStampOwner? Owner
    {
        get => _owner;
        // Settable only in an object initializer or a with-expression. When never set it stays
        // null, and RepairKey and FindingName then key on SourceName alone.
        init => _owner = value;
    }

    /// <summary>Auxiliary stable per-target token of the stamped binding, or null
    /// when the binding carries none.</summary>
    public string? Uid
    {
        get => _uid;
        // A with-expression copies this value unless the initializer sets it again.
        init => _uid = value;
    }

    /// <summary>Per-target rename surface key <c>(Owner?.SourceName,
    /// SourceName)</c> - two distinct owners' same-SourceName bindings are distinct
    /// rename surfaces.</summary>
    internal (string? Owner, string SourceName) RepairKey => (Owner?.SourceName, SourceName);

    /// <summary>The target's finding ID: the <see cref="FanOutKey"/> string of
    /// (<see cref="Owner"/>.SourceName, <see cref="SourceName"/>); SourceName alone
    /// when Owner is unattributed.</summary>
    public string FindingName => Owner is { } o ? FanOutKey.Of(o.SourceName, SourceName) : SourceName;
}

/// <summary>One join stamp observed live in one document: (DocumentKey, UniqueId)
/// identifies the stamp, the stamp values ride with it, and
/// <see cref="MonitorsLinkElement"/> records its link classification.</summary>
public sealed record LiveIdentityStamp(
    string DocumentKey,
    string UniqueId,
    IdentityStampValues Values,
    bool? MonitorsLinkElement = null);

/// <summary>The result of one target's repair attempt: its outcome and the join
/// ids left unowned.</summary>
public sealed record IdentityStampAttempt(
    IdentityStampOutcome Outcome,
    IReadOnlyList<long> UnownedJoinIds)
{
    /// <summary>The committed attempt - the stamp write landed, zero unowned
    /// joins.</summary>
    public static IdentityStampAttempt Committed { get; } = new(
        IdentityStampOutcome.Stamped,
        Array.Empty<long>());
}
