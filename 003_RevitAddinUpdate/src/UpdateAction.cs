namespace RevitAddin.Update;

/// <summary>
/// What the chosen install is going to do, told to the user before any of it happens.
/// </summary>
public enum UpdateAction
{
    /// <summary>Already on the manifest; nothing to confirm.</summary>
    UpToDate,

    /// <summary>The installed manifest will be replaced; confirm.</summary>
    Download,

    /// <summary>Updates are switched off for this install.</summary>
    SkippedUpdatesDisabled,

    /// <summary>The manifest's demanded loader version is above this one.</summary>
    BlockedLoaderTooOld,

    /// <summary>The manifest predates this install's security floor.</summary>
    BlockedBelowSecurityFloor,

    /// <summary>Nothing in the manifest builds for this Revit install's TFM.</summary>
    BlockedWrongTfm,

    /// <summary>The manifest's files are for another Revit version.</summary>
    BlockedWrongRevitYear,

    /// <summary>An assembly's version is below the one on its root.</summary>
    BlockedAssemblyBelowRoot,

    /// <summary>The manifest would roll back what this install has already moved past.</summary>
    BlockedRollback,

    /// <summary>The payload's bytes do not verify against its manifest.</summary>
    BlockedVerification,
}
