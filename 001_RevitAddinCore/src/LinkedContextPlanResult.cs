using System.Globalization;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// What one pass should do about the host's links.
/// <param name="Steps">The links the pass touches.</param>
/// <param name="LinksOverTheLimit">How many loaded links the pass does not read.</param>
public sealed record LinkedContextPlanResult(IReadOnlyList<LinkedContextStep> Steps, int LinksOverTheLimit)
{
    /// The notice for the model owner, or null when every link was read.
    public string? OverflowNotice => LinksOverTheLimit switch
    {
        0 => null,
        1 => string.Create(CultureInfo.InvariantCulture, $"This model has 1 linked model instance more than Lanlafen AI reads ({1000} at most); it is not checked against the design."),
        var links => string.Create(CultureInfo.InvariantCulture, $"This model has {links} linked model instances more than Lanlafen AI reads ({1000} at most); they are not checked against the design."),
    };
}
