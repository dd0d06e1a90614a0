namespace RevitAddin.Core;

/// <summary>One mullion slot parameter and its value in metres.</summary>
public readonly record struct MullionParameterValue(MullionParameter Parameter, double Meters);
