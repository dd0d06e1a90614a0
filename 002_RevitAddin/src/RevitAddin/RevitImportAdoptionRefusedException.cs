/*
 * Exception for an import refused in this model, with its native changes rolled back.
 */
namespace RevitAddin;

internal sealed class RevitImportAdoptionRefusedException(Exception inner)
    : InvalidOperationException(
        "The import was not adopted in this model. Its native changes were rolled back; the same import can be checked again.",
        inner);
