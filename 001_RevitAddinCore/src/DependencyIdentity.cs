namespace RevitAddin.Core;

/// <summary>
/// A managed place's review identity: its element id and the generation (document unique id)
/// it stood in — an id is not an identity, and a place's dependencies are one generation's.
/// Name-keyed ledgers store identities, never names alone, because a name is a document-wide
/// convention a separate author can repeat.
/// <para>
/// <paramref name="UniqueId"/> is the place's stored generation identity, or <c>null</c> when
/// that identity is absent.
/// </para>
/// </summary>
internal readonly record struct DependencyIdentity(long ElementId, string? UniqueId);
