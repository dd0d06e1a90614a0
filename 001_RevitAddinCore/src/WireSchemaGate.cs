namespace RevitAddin.Core;

/// <summary>
/// Compares the wire schema digest the service states with the one this build was made against.
/// </summary>
public static class WireSchemaGate
{
    /// <summary>The wire schema digest this client was built against.</summary>
    public const string ClientSchemaSha256 = "2362f1ad8363da94f688843c58a40986d2512952672fbd48d8bfcc4e5bbc27d4";

    /// <summary>
    /// The comparison is ordinal, so a digest that differs only in letter case does not match.
    /// </summary>
    public static bool Matches(string served) =>
        string.Equals(served, ClientSchemaSha256,
            StringComparison.Ordinal);
}
