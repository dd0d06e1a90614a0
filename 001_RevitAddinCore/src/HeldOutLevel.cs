namespace RevitAddin.Core;

/// <summary>A Level entity of the design that could not be read, kept out of provisioning with the reason.</summary>
public sealed record HeldOutLevel(RevitName Name, string DslName, string ReadError);
