namespace RevitAddin.Core;

/// <summary>
/// A railing Type the output must create rather than find, copying the
/// named base railing Type under <see cref="Name"/> with the height and,
/// where stated, the baluster spacing the plan asks for.
/// </summary>
public sealed record RailingTypeCopy(
  string Name,
  string BaseTypeName,
  double HeightMeters,
  double? BalusterSpacingMeters = null);

/// <summary>
/// The railing Type the output must realize, and how:
/// <see cref="Copy"/> creates a copy of the named base railing Type under
/// that name, at <see cref="RailingTypeCopy.HeightMeters" /> and, where the
/// plan stated one, <see cref="RailingTypeCopy.BalusterSpacingMeters" />; a
/// null <see cref="Copy"/> uses <see cref="Pick"/> as it is.
/// </summary>
public sealed record RailingTypeChoice(
  RailingTypePick Pick,
  RailingTypeCopy? Copy);
