namespace RevitAddin.Core;

/// <summary>A command whose element carries an instance fire rating, in hours (null when the design states none).</summary>
public interface IFireRatedInstanceCommand : IElementCommand
{
    double? FireRatingHours { get; }
}
