/*
 * Decides how to bring curtain mullions to a requested width and depth: keep them as they are,
 * switch to an existing rectangular type of that size, mint a new type derived from an existing
 * one, or refuse. Plan checks the held types first, then looks for an exact match among the
 * rectangular types, then picks an anchor type to derive from and builds its name through
 * SymbolTypeMint. The returned MullionSizePlan record carries the outcome for a caller to apply.
 */
namespace RevitAddin.Core;

public sealed record MullionTypeFacts(long Id, string Name, double WidthMeters, double ThicknessMeters);

public abstract record MullionSizePlan
{
    public sealed record Keep : MullionSizePlan;

    public sealed record Use(long TypeId) : MullionSizePlan;

    public sealed record Mint(long BaseTypeId, string Name) : MullionSizePlan;

    public sealed record Refuse(string Reason) : MullionSizePlan;
}

public static class CurtainMullionSize
{
    public static MullionSizePlan Plan(
        double widthMeters,
        double depthMeters,
        IReadOnlyList<MullionTypeFacts> held,
        IReadOnlyList<MullionTypeFacts> rectangular,
        bool inches)
    {
        ArgumentNullException.ThrowIfNull(held);
        ArgumentNullException.ThrowIfNull(rectangular);

        // A nonpositive size, an empty held list, or every held type already matching both sizes
        // all give Keep; a null held entry fails the All test.
        if (widthMeters <= 0 ||
            depthMeters <= 0 ||
            held.Count == 0 ||
            held.All(type =>
                type is not null &&
                SymbolParamPlan.Matches(type.WidthMeters, widthMeters) &&
                SymbolParamPlan.Matches(type.ThicknessMeters, depthMeters)))
        {
            return new MullionSizePlan.Keep();
        }

        MullionTypeFacts? exact = rectangular.FirstOrDefault(type =>
            SymbolParamPlan.Matches(type.WidthMeters, widthMeters) &&
            SymbolParamPlan.Matches(type.ThicknessMeters, depthMeters));
        if (exact is not null)
        {
            return new MullionSizePlan.Use(exact.Id);
        }

        // The first non-null held type is preferred as the base, falling back to the first
        // rectangular type; only when neither exists is the plan refused.
        MullionTypeFacts? anchor =
            held.FirstOrDefault(type => type is not null)
            ?? (rectangular.Count > 0 ? rectangular[0] : null);
        if (anchor is null)
        {
            return new MullionSizePlan.Refuse(
                "the document holds no rectangular mullion type to size");
        }

        string baseName = SymbolTypeMint.BaseTypeName(anchor.Name);
        string name = SymbolTypeMint.MintedDerivativeName(
            baseName,
            widthMeters,
            depthMeters,
            "",
            null,
            inches);

        // A rectangular type whose name matches IsEitherSpelling for this size was not an exact
        // size match above, so minting the same name would clash; the plan refuses instead of
        // reusing or renaming it.
        bool nameTaken = rectangular.Any(type =>
            SymbolTypeMint.IsEitherSpelling(
                type.Name,
                baseName,
                widthMeters,
                depthMeters,
                "",
                null));
        return nameTaken
            ? new MullionSizePlan.Refuse(
                "a mullion type is named for this size ('" + name +
                "') but is no longer that size; it is left as it is")
            : new MullionSizePlan.Mint(anchor.Id, name);
    }
}
