namespace RevitAddin.Core;

/// <summary>
/// Pure decision behind the updater's input yield. The updater works
/// through elements one at a time and checks between them whether it
/// should return early so that pending user input is handled. It yields
/// only when input is waiting and it has already done some work this pass,
/// so every pass makes progress.
/// </summary>
public static class InputYieldPolicy
{
    /// <summary>
    /// True when the updater pass should return now.
    /// </summary>
    /// <param name="inputWaiting">
    /// Whether a keyboard or mouse message is pending.
    /// </param>
    /// <param name="hasChangedThisPass">
    /// Whether this pass has already processed at least one element.
    /// </param>
    public static bool ShouldYield(bool inputWaiting, bool hasChangedThisPass) =>
        inputWaiting && hasChangedThisPass;
}
