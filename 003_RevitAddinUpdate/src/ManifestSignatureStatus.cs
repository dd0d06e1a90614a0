namespace RevitAddin.Update;

/// <summary>What the manifest signature / key check concluded.</summary>
public enum ManifestSignatureStatus
{
    /// <summary>Signature present and good against a key this loader was built to trust.</summary>
    Verified,

    /// <summary>There is no signature to check.</summary>
    NoSignature,

    /// <summary>Signed, but not by a key this loader trusts.</summary>
    NotSignedByTrustedKey,
}
