using System.Collections.Generic;

namespace RevitAddin.Core
{
    /// <summary>
    /// Instance-read deletion contract for one (class, kind). A delete is revert-safe only while
    /// the element still carries the state the command wrote; past that bound Revert restores a
    /// shape the designer then changed, and the orphaned metadata mislabels an object that no
    /// longer carries what was written.
    /// </summary>
    public sealed record KindRebuildRule(string DslClass, string Kind, RebuildRule Rule, IReadOnlyList<ElementField> RebuildOnly);
}
