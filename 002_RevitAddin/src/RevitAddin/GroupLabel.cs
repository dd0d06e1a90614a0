/*
 * An immutable value pairing a native element id (a long) with a text label.
 */
namespace RevitAddin;

internal sealed record GroupLabel(long NativeId, string Label);
