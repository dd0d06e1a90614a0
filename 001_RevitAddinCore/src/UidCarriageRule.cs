namespace RevitAddin.Core;

/// <summary>
/// Whether a revision write may carry a logical element's design uid onto its
/// carrier — the one place the fan-out exception is spelled, so every carriage
/// path decides alike.
///
/// A fan-out part is judged on its BINDING KEY before any uid is consulted: a
/// part's key never carries its parent's uid. Carrying the logical uid onto every
/// detected part would pin each of the detected parts to the SAME recorded
/// element, so a part is never carried.
/// </summary>
public static class UidCarriageRule
{
    public static UidCarriage Of(string bindingKey, string? designUid, bool hasWritableCarrier, bool categoryCannotCarry)
    {
        ArgumentNullException.ThrowIfNull(bindingKey);

        // The part test comes before the uid check. A fan-out part is never carried even with a
        // uid and a writable carrier, and it never reports Unknown. A category that cannot carry
        // matters only when no writable carrier exists.
        if (FanOutKey.IsPart(bindingKey) || (!hasWritableCarrier && categoryCannotCarry))
            return UidCarriage.NeverCarried;
        // A missing uid is reported only after the never-carried cases are ruled out.
        if (designUid is null)
            return UidCarriage.Unknown;
        return hasWritableCarrier ? UidCarriage.Write : UidCarriage.NoWritableCarrier;
    }
}
