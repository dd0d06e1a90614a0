/*
 * Decides, for every mullion slot, whether to keep what it holds, clear it, or stand a framing
 * type built from a spec. Plan sends each slot that has a statement through Stated. Each slot with
 * no statement that already holds a type shares one shorthand plan built from the given width and
 * depth. All other slots are kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;



namespace RevitAddin.Core;









public abstract record MullionSlotPlan
{
/// <summary>
/// The private constructor lets only the nested records derive from this type, so Keep, Clear and
/// Stand are its only cases.
/// </summary>
private MullionSlotPlan() { }







public sealed record Keep : MullionSlotPlan;






public sealed record Clear : MullionSlotPlan;







public sealed record Stand(FramingTypePlan Type, MullionTypeSpec Spec) : MullionSlotPlan;
}

public static class CurtainMullionSlotPlan
{







public static IReadOnlyDictionary<MullionSlot, MullionSlotPlan> Plan(
CurtainMullionSlots slots,
IReadOnlyDictionary<MullionSlot, MullionTypeRecord> held,
IReadOnlyList<MullionTypeRecord> types,
double widthMeters,
double depthMeters,
bool inches)
{
  ArgumentNullException.ThrowIfNull(slots);
  ArgumentNullException.ThrowIfNull(held);
  ArgumentNullException.ThrowIfNull(types);

  // These are slots with no statement that already hold a type; their rectangular facts go to the
  // size planner alongside the document's types.
  MullionSlot[] unsetHeld = CurtainMullionSlots.All
  .Where(slot => slots.Of(slot) is null && held.ContainsKey(slot))
  .ToArray();
  // The shorthand is computed once, even when no slot needs it, and the same instance is shared by
  // every matching slot.
  MullionSlotPlan shorthand =
  Shorthand(unsetHeld.Select(slot => held[slot].RectangularFacts).ToArray(),
  types,
  widthMeters,
  depthMeters,
  inches);

  return CurtainMullionSlots.All.ToDictionary(
  slot => slot,
  slot => slots.Of(slot) is { } statement
  ? Stated(statement, types)
  : unsetHeld.Contains(slot) ? shorthand : (MullionSlotPlan)new MullionSlotPlan.Keep());
}










public static MullionSlotPlan Stated(MullionSlotStatement statement, IReadOnlyList<MullionTypeRecord> types)
{
  ArgumentNullException.ThrowIfNull(statement);
  ArgumentNullException.ThrowIfNull(types);

  // A statement that yields no spec clears the slot.
  if (MullionTypeSpecs.SpecOf(statement) is not { } spec)
  {
    return new MullionSlotPlan.Clear();
  }

  string baseName = RevitNameSanitizer.Sanitize(statement.Name);
  // A Profile spec is duplicated from a rectangular type; any other shape is duplicated from a
  // type of its own shape.
  MullionShape baseShape = spec.Shape == MullionShape.Profile ? MullionShape.Rectangular : spec.Shape;
  // The lowest-id type of the base shape is the duplicate source; this is null when none exists,
  // which is when the refusal message applies.
  long? baseId =
  types.Where(type => type.Shape == baseShape).OrderBy(type => type.Id).FirstOrDefault()?.Id;
  return new MullionSlotPlan.Stand(
  FramingTypeResolution.Plan(
  baseName,
  RevitNameSanitizer.Sanitize(baseName + MullionTypeSpecs.VariantSuffix(spec)),
  types.Select(type => new FramingTypeCandidate(
  type.Id,
  type.Name,
  MullionTypeSpecs.Holds(type, spec))).ToArray(),
  baseId,
  "the document holds no " + FamilyLabel(baseShape) + " type to duplicate"),
  spec);
}






/// <summary>
/// The default arm labels every shape not listed above.
/// </summary>
public static string FamilyLabel(MullionShape shape) => shape switch
{
MullionShape.Rectangular => "Rectangular Mullion",
MullionShape.Circular => "Circular Mullion",
MullionShape.Profile => "Rectangular Mullion with a profile",
MullionShape.LCorner => "L Corner Mullion",
MullionShape.VCorner => "V Corner Mullion",
MullionShape.TrapezoidCorner => "Trapezoid Corner Mullion",
_ => "Quad Corner Mullion",
};








private static MullionSlotPlan Shorthand(
IReadOnlyList<MullionTypeFacts> held,
IReadOnlyList<MullionTypeRecord> types,
double widthMeters,
double depthMeters,
bool inches)
{
  // The width is split evenly, so 0.1 m wide gives 0.05 m on each side.
  var spec = MullionTypeSpecs.Rectangle(widthMeters / 2, widthMeters / 2, depthMeters);
  MullionSizePlan size = CurtainMullionSize.Plan(
  widthMeters,
  depthMeters,
  held,
  types.Select(type => type.RectangularFacts).OfType<MullionTypeFacts>().ToArray(),
  inches);
  // Any size plan case not matched here falls back to Keep.
  return size switch
  {
  MullionSizePlan.Use use => new MullionSlotPlan.Stand(new FramingTypePlan.Use(use.TypeId), spec),
  MullionSizePlan.Mint mint => new MullionSlotPlan.Stand(new FramingTypePlan.Mint(mint.BaseTypeId, mint.Name), spec),
  MullionSizePlan.Refuse refuse => new MullionSlotPlan.Stand(new FramingTypePlan.Refuse(refuse.Reason), spec),
  _ => new MullionSlotPlan.Keep(),
  };
}
}
