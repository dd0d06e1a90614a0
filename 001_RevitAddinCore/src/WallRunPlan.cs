namespace RevitAddin.Core;

public static class WallRunPlan
{
    // The least a wall is taken to cost, so a tiny measurement cannot make
    // the number of walls that fit unbounded.
    public const double MinimumWallMilliseconds = 1.0;

    // The cost kind a whole run is timed under.
    public static string RunCostKind(string kind) => kind + " run";

    // The most walls that fit in what is left of the window at the measured
    // cost per wall, and at most twice the last run once one has landed.
    public static int Longest(
        int writesLeft,
        double remainingMilliseconds,
        double? wallMilliseconds,
        int? lastRun = null)
    {
        int withinBudget = LongestWithinWhatIsLeft(
            writesLeft, remainingMilliseconds, wallMilliseconds);
        // The cap is computed in long so that twice a large run cannot overflow. With a last run
        // of 5 and a budget of 40, the result is 10.
        return lastRun is { } last
            ? (int)Math.Min(withinBudget, 2L * last)
            : withinBudget;
    }

    private static int LongestWithinWhatIsLeft(
        int writesLeft, double remainingMilliseconds, double? wallMilliseconds)
    {
        if (writesLeft <= 0 || remainingMilliseconds <= 0)
            return 0;
        // An unbounded window admits every write, even before any cost has been measured.
        if (double.IsPositiveInfinity(remainingMilliseconds))
            return writesLeft;
        // With a finite window but no measured cost, nothing is planned.
        if (wallMilliseconds is not { } wall)
            return 0;
        // With 250 ms left, a 0.2 ms measurement counts as 1 ms and gives 250; a 30 ms measurement
        // gives 8.
        double fits = Math.Floor(remainingMilliseconds / Math.Max(wall, MinimumWallMilliseconds));
        return (int)Math.Min(writesLeft, fits);
    }
}
