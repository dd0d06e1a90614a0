namespace RevitAddin.Core;

/// <summary>
/// Whether an opening that was placed with a substituted family and type should be put back to the
/// authored family and type.
/// </summary>
public static class OpeningIdentityHeal
{
    /// <summary>Decides what the seam should do with one opening.</summary>
    /// <param name="currentFamily">What the hosted element carries now.</param>
    public static HealVerdict Decide(
        OpeningSubstitutionRecord record,
        string? currentFamily,
        string? currentType,
        IReadOnlyList<FamilySymbolInfo> available,
        string authoredTypeOperation = "",
        int requestedPanelCount = 0,
        int? authoredPanelCount = null,
        string requestedKind = "",
        string authoredTypeKind = "",
        TypeAuthority? designAuthority = null)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(available);

        // A record without an authored pair has nothing to restore, so it is retired rather than
        // kept.
        if (string.IsNullOrWhiteSpace(record.AuthoredFamily) || string.IsNullOrWhiteSpace(record.AuthoredType))
            return HealVerdict.RetireInvalid;

        // Checked before the placed pair, so an element already on the authored pair retires as
        // healed.
        if (currentFamily == record.AuthoredFamily && currentType == record.AuthoredType)
            return HealVerdict.RetireHealed;

        // The element carries neither the authored nor the placed pair, so it is treated as edited
        // by hand and not overwritten.
        if (currentFamily != record.PlacedFamily || currentType != record.PlacedType)
            return HealVerdict.RetireHumanEdited;

        // The tool decided the type itself, so there is no authored product to restore.
        if (designAuthority == TypeAuthority.FennoRaDecidesType)
            return HealVerdict.RetireUnauthored;

        if (FamilyIdentitySelection.MatchExact(record.AuthoredFamily, record.AuthoredType, available) is null)
        {
            // Gone from the project. Healing would not be able to resolve the pair either; leave it.
            return HealVerdict.Keep;
        }

        // The kind check runs only for a known door kind; an empty or unknown requested kind skips
        // it.
        if (DoorKinds.IsKnown(requestedKind) && !OpeningSymbolSelection.AdmitsKind(
                requestedKind,
                record.AuthoredFamily,
                record.AuthoredType,
                new OpeningSymbolInfo(record.AuthoredType, record.AuthoredFamily, null, null)
                {
                    Kind = authoredTypeKind,
                }))
            return HealVerdict.KeepKindMismatch;

        // An authored type whose operation contradicts the requested one is kept rather than healed.
        var fit = OpeningSymbolSelection.FitDoor(
            record.RequestedOperation,
            requestedPanelCount,
            authoredTypeOperation,
            authoredPanelCount);
        // Only an outright contradiction blocks healing; every other fit heals.
        return fit == OperationFit.Contradicts
            ? HealVerdict.KeepOperationMismatch
            : HealVerdict.Heal;
    }
}
