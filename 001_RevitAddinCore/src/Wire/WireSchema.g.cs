namespace RevitAddin.Core.Wire;

/// <summary>Wire schema identity — static JSON truth.</summary>
public static class WireSchema
{
    public const string Sha256 = "2362f1ad8363da94f688843c58a40986d2512952672fbd48d8bfcc4e5bbc27d4";
}
