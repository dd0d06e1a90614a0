/*
 * Immutable covering-form snapshot holding a pin flag and a patch flag.
 */
namespace RevitAddin.Core;

public sealed record CoveringFormLive(bool Pinned, bool IsPatch) : ElementLive(Pinned);
