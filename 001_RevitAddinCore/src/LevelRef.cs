namespace RevitAddin.Core;

/// <summary>A reference to a level, compared provider-agnostically. The Uid leg applies only when both sides carry one - equal non-empty Uids is the same level, differing is not. An empty Uid never asserts distinctness: model-geometry providers (the shared-coordinates host) carry no level Uid, so a Name-or-nothing fallback would read every holder as unlabelled.</summary>
public readonly record struct LevelRef(RevitName Name, string Uid = "")
{
    /// <summary>The names-only label a provider without Uids (model geometry) carries.</summary>
    public static readonly LevelRef Empty = new(RevitName.Empty, "");

    /// <summary>True when neither this reference nor the derivation carries a name: a level the holder names nothing for. Names are what a holder sets, so an empty reference holds no level.</summary>
    public bool IsEmpty => Name.IsEmpty && string.IsNullOrEmpty(Uid);

    /// <summary>
    /// A bare name converts with an empty Uid, so a reference built this way always carries no Uid
    /// for the equality's Uid leg to compare, and a RevitName can be passed wherever a LevelRef is
    /// expected without naming a Uid.
    /// </summary>
    public static implicit operator LevelRef(RevitName name) => new(name, "");

    /// <summary>Provider-agnostic level identity - the named rule's definition per CPD-0036, shared by the compare (both element names resolved to levels through the provider's geometry).</summary>
    public bool Equals(LevelRef other) => LevelIdentity.SameStory(Uid, Name.Value, other.Uid, other.Name.Value);

    /// <summary>Deliberately constant: identity is the two-leg <see cref="Equals"/> above (case-sensitive Uid leg, case-insensitive Name leg), which no single hash covers - the mixed-comparer trap. Used only where a key must supply a hash even though lookups compare.</summary>
    public override int GetHashCode() => 0;

    /// <summary>The display name. Uid provenance surfaces in the one place it earns its keep - the along-for-the-ride gate wording (CPD-0038).</summary>
    public override string ToString() => Name.Value;
}
