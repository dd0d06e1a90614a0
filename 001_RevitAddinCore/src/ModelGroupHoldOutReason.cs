/*
 * Two hold-out reasons; UnwritableCarrier and MissingMember are aliases of these values.
 */
namespace RevitAddin.Core;

public enum ModelGroupHoldOutReason
{
    UncoveredCategory,
    NoWritableCarrier,
    UnwritableCarrier = NoWritableCarrier,
    MissingMember = UncoveredCategory,
}
