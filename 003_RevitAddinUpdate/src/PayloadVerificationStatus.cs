namespace RevitAddin.Update;

/// <summary>What checking the payload's blobs against the manifest concluded.</summary>
public enum PayloadVerificationStatus
{
    /// <summary>Every blob is present and matches its recorded digest.</summary>
    Verified,

    /// <summary>A blob does not match what the manifest records for it.</summary>
    Mismatch,

    /// <summary>A blob the manifest names is not there.</summary>
    MissingBlob,
}
