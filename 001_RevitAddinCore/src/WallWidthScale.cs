namespace RevitAddin.Core;

/// <summary>What scaling a wall does with its measured axis to give it the width it was asked for.</summary>
public readonly record struct WallWidthScale(
    WallWidthAction Action,
    double Factor)
{
    /// <summary>
    /// The pure decision of what scaling a wall does with its measured axis to give it the width it
    /// was asked for. A measurement not above the tolerance (<c>toleranceFeet</c>) is Unsupported,
    /// because a factor from a degenerate measurement is the most dangerous the scaler can produce;
    /// above it, Scale.
    /// </summary>
    public static WallWidthScale Evaluate(
        double requestedWidthFeet, double measuredWidthFeet, double toleranceFeet) =>
        !(measuredWidthFeet > toleranceFeet)
            ? new(WallWidthAction.Unsupported, 0.0)
            : new(WallWidthAction.Scale, requestedWidthFeet / measuredWidthFeet);
}
