/*
 * Immutable group of four doubles: Top, Cut, Bottom and Depth.
 */
namespace RevitAddin.Core;

public sealed record DrawingViewRange(double Top, double Cut, double Bottom, double Depth);
