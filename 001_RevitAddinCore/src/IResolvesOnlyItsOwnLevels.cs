namespace RevitAddin.Core;

/// <summary>
/// Marks a command whose level demand is its own levels alone: the levels of its nested parts are
/// not collected for it.
/// </summary>
public interface IResolvesOnlyItsOwnLevels
{
}
