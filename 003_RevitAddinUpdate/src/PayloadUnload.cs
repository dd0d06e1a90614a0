namespace RevitAddin.Update;

/// <summary>
/// The outcome of unloading a payload context: whether it was collected, and after how many
/// collections.
/// </summary>
public sealed record PayloadUnload(bool Unloaded, int Collections)
{
    /// <summary>
    /// This is only log text; decide on Unloaded rather than parsing it.
    /// </summary>
    public string Reason => Unloaded
        ? $"The payload context unloaded after {Collections} collection(s)."
        : $"The payload context is STILL LOADED after {Collections} collection(s): "
          + "something in this process still holds a reference into it.";
}
