/*
 * Records for an existing landing type and for a chosen landing-type action, with defaults when
 * unset.
 */
namespace RevitAddin.Core;

public readonly record struct LandingTypeRecord(
    long Id,
    string Name,
    bool Monolithic,
    double ThicknessMeters);

public readonly record struct LandingTypeChoice(
    LandingTypeAction Action,
    long TypeId = 0,
    string Name = "",
    double ThicknessMeters = 0);
