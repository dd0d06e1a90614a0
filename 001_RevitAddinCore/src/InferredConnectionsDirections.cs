namespace RevitAddin.Core;

/// <summary>The panel's direction names.</summary>
public static class InferredConnectionsDirections
{
    /// <summary>
    /// Map "precedents" or "dependents" onto a direction. Any other value
    /// answers <c>false</c> with <see cref="InferredConnectionsDirection.Precedents"/>.
    /// </summary>
    public static bool TryParse(string value, out InferredConnectionsDirection direction)
    {
        // Matching is exact and case-sensitive. Null and any other text fall to the default.
        switch (value)
        {
            case "precedents":
                direction = InferredConnectionsDirection.Precedents;
                return true;
            case "dependents":
                direction = InferredConnectionsDirection.Dependents;
                return true;
            default:
                // This value only satisfies the out parameter. Callers must go by the false
                // result.
                direction = InferredConnectionsDirection.Precedents;
                return false;
        }
    }
}
