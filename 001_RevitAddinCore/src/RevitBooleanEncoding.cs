namespace RevitAddin.Core;

/// <summary>
/// The extraction wire's boolean encoding, shared by every boolean parameter
/// read and write.
/// </summary>
public static class RevitBooleanEncoding
{
    /// <summary>Integer encoding for boolean parameter extraction: false => 0, true => 1.</summary>
    public static int ToParameterInteger(bool value) => value ? 1 : 0;

    /// <summary>Native truthiness for a value read from extraction JSON.</summary>
    public static bool FromParameterInteger(int value) => value != 0;
}
