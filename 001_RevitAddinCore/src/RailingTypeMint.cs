using System;
using System.Collections.Generic;
using System.Linq;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// The name minted for a railing Type the catalogue copy must create: the
/// fixed prefix, the requested height, and, when the plan stated one, the baluster
/// spacing, followed by the base type's signature.
/// </summary>
public static class RailingTypeMint
{
  /// <summary>
  /// IsMintedName recognises minted types only by this prefix. Changing it stops earlier minted
  /// types from being recognised.
  /// </summary>
  public const string NamePrefix = "Lanlafen AI Railing ";

  public static string Name(
    double heightMeters,
    string baseTypeName,
    bool inches,
    double? balusterSpacingMeters = null) {
    ArgumentNullException.ThrowIfNull(baseTypeName);
    var height = inches
      ? MintedTypeName.Inches(heightMeters)
      : MintedTypeName.Millimeters(heightMeters) + "mm";
    // A null, zero or negative spacing leaves the spacing part out of the name.
    var spacing = balusterSpacingMeters is > 0
      ? " S" + (inches
          ? MintedTypeName.Inches(balusterSpacingMeters.Value)
          : MintedTypeName.Millimeters(balusterSpacingMeters.Value) + "mm")
      : string.Empty;
    return NamePrefix + height + spacing + " " + MintedTypeName.BaseSignature(baseTypeName);
  }

  /// <summary>
  /// Both unit spellings are listed so that a type minted under the other unit setting is still
  /// found. The first entry uses the current unit and becomes the copy's name.
  /// </summary>
  public static IReadOnlyList<string> Candidates(
    double heightMeters,
    string baseTypeName,
    bool inches,
    double? balusterSpacingMeters = null) => new[]
    {
      Name(heightMeters, baseTypeName, inches, balusterSpacingMeters),
      Name(heightMeters, baseTypeName, !inches, balusterSpacingMeters)
    }.Distinct(StringComparer.Ordinal).ToArray();

  public static bool IsMintedName(string? typeName) =>
    typeName is not null && typeName.StartsWith(NamePrefix, StringComparison.OrdinalIgnoreCase);

  public static bool NeedsCopy(
    RailingTypePick pick,
    double requestedHeightMeters,
    bool declaredTypeAvailable,
    double? balusterSpacingMeters = null)
  {
    // A copy needs a stated height to compare against, a positive requested height, and no
    // available declared type. Any positive spacing then forces a copy even when the heights
    // agree.
    if (pick is not { StatedHeightMeters: { } height }) return false;
    if (requestedHeightMeters <= 0 || declaredTypeAvailable) return false;
    return StairRailingPlanner.HeightMismatch(height, requestedHeightMeters) ||
        (balusterSpacingMeters is > 0);
  }

  /// <summary>
  /// Chooses a catalog pick or prepares the exact declarative copy for one railing
  /// plan. Previously minted types are only used as an anchor when no other type
  /// fits, and an already minted match is reused rather than minted again.
  /// </summary>
  public static RailingTypeChoice Choose(
    FamilyLibrary railingTypes,
    RailingPlan plan,
    bool inches,
    Func<string, bool>? followsTopRailHeight = null)
  {
    ArgumentNullException.ThrowIfNull(railingTypes);
    ArgumentNullException.ThrowIfNull(plan);
    var requestedPick = StairRailingPlanner.PickAmongRailingTypes(railingTypes, plan);
    // A minted pick never counts as the declared type, so it can still lead to a new copy.
    var declaredTypeAvailable = plan.FamilyTypeKey is { IsEmpty: false } &&
        requestedPick is not null &&
        !requestedPick.DeclaredTypeUnavailable &&
        !IsMintedName(requestedPick.TypeName);
    if (requestedPick is null ||
        !NeedsCopy(requestedPick, plan.HeightMeters, declaredTypeAvailable,
          plan.BalusterSpacingMeters))
      return new RailingTypeChoice(requestedPick, null);

    var entries = railingTypes.Entries ?? Array.Empty<FamilyLibraryEntry>();
    // Only types whose height follows the top rail can anchor a copy.
    var anchorCandidates = entries
        .Where(entry => followsTopRailHeight?.Invoke(entry.TypeName) ?? true)
        .ToArray();
    var anchorLibrary = railingTypes with
    {
      Entries = anchorCandidates.Where(entry => !IsMintedName(entry.TypeName)).ToArray()
    };
    // Non-minted anchors are preferred and minted ones are the fallback. A null
    // followsTopRailHeight admits every entry.
    var anchor = StairRailingPlanner.PickAmongRailingTypes(anchorLibrary, plan) ??
        StairRailingPlanner.PickAmongRailingTypes(
          railingTypes with { Entries = anchorCandidates }, plan);
    if (anchor is null) return new RailingTypeChoice(requestedPick, null);

    var spacing = plan.BalusterSpacingMeters is > 0 ? plan.BalusterSpacingMeters : null;
    var candidates = Candidates(plan.HeightMeters, anchor.TypeName, inches, spacing);
    // The first candidate name found, compared case-insensitively, is reused and keeps the
    // requested pick's DeclaredTypeUnavailable flag.
    var existing = candidates
        .Select(name => entries.FirstOrDefault(entry =>
            string.Equals(entry.TypeName, name, StringComparison.OrdinalIgnoreCase)))
        .FirstOrDefault(entry => entry is not null);
    return existing is not null
      ? new RailingTypeChoice(StairRailingPlanner.PickOf(existing) with
        {
          DeclaredTypeUnavailable = requestedPick.DeclaredTypeUnavailable
        }, null)
      : new RailingTypeChoice(
          requestedPick,
          new RailingTypeCopy(candidates[0], anchor.TypeName, plan.HeightMeters, spacing));
  }
}
