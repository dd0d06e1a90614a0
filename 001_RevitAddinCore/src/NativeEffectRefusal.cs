/*
 * Turns a write that Revit refused into wording for a person. A refusal that carries effect facts
 * becomes a sentence naming up to three distinct affected objects, while any other refusal falls
 * back to its own message. When a retried write is refused again, AfterRetry picks which refusal
 * to report and keeps the first attempt's effects if the retry only reports protected state.
 * Phrase words each object, Listed removes duplicates and joins the phrases, and Reason wraps that
 * list in the refusal sentence.
 */
namespace RevitAddin.Core;

/// <summary>
/// A write Revit refused because it would also have changed other native objects, carrying the
/// facts of those objects so <see cref="NativeEffectRefusal"/> can name them.
/// </summary>
public sealed class NativeEffectsRefusedException(
    string message,
    IReadOnlyList<NativeEffectFact> effects,
    Exception? inner = null) : InvalidOperationException(message, inner)
{
    /// <summary>The objects the refused write would also have changed.</summary>
    public IReadOnlyList<NativeEffectFact> Effects { get; } = effects;
}

/// <summary>
/// A write refused because it would have touched protected native state. Distinct from
/// <see cref="NativeEffectsRefusedException"/>: it names no effects, only its message.
/// </summary>
public sealed class NativeProtectedStateRefusedException(string message, Exception? inner = null)
    : InvalidOperationException(message, inner);

/// <summary>Names the objects a refused write would also have changed.</summary>
public static class NativeEffectRefusal
{
    /// <summary>Past this many the refusal stops itemising.</summary>
    public const int NamedEffectLimit = 3;

    /// <summary>
    /// Only a refusal carrying at least one effect gets the effect-naming reason with "high"; an
    /// effect-less refusal or any other exception goes to the coordinator's preservation-refused
    /// finding with its message.
    /// </summary>
    public static InapplicableIntent Finding(
        string name, string kind, bool create, Exception refusal)
    {
        System.ArgumentNullException.ThrowIfNull(refusal);

        var intent = Requested(name, kind, create);
        if (refusal is NativeEffectsRefusedException { Effects.Count: > 0 } unsupported)
        {
            return new InapplicableIntent(
                name,
                "preservation",
                intent,
                "(not applied)",
                Reason(unsupported.Effects),
                "high");
        }

        return ForwardApplyCoordinator.PreservationRefusedInapplicableIntent(
            name, intent, new[] { refusal.Message });
    }

    public static Exception AfterRetry(Exception first, Exception retry)
    {
        System.ArgumentNullException.ThrowIfNull(first);
        System.ArgumentNullException.ThrowIfNull(retry);

        if (retry is NativeEffectsRefusedException { Effects.Count: > 0 })
        {
            return retry;
        }

        // A protected-state retry after an effect-carrying first attempt keeps the retry's message
        // but inherits the first effects, with the retry as inner exception, so Finding and
        // ReasonOf can still name the objects.
        return first is NativeEffectsRefusedException { Effects.Count: > 0 } unsupported
            && retry is NativeProtectedStateRefusedException
            ? new NativeEffectsRefusedException(retry.Message, unsupported.Effects, retry)
            : retry;
    }

    /// <summary>
    /// askedAgain is the closing sentence about what happens next; the public Reason overload
    /// supplies its own default in its place.
    /// </summary>
    public static string ReasonOf(Exception refusal, string askedAgain)
    {
        System.ArgumentNullException.ThrowIfNull(refusal);

        return refusal is NativeEffectsRefusedException { Effects.Count: > 0 } unsupported
            ? Reason(unsupported.Effects, askedAgain)
            : refusal.Message + " " + askedAgain;
    }

    /// <summary>
    /// Example: ("Level 1", "floor_plan", true) gives "create floor plan 'Level 1'".
    /// </summary>
    public static string Requested(string name, string kind, bool create)
        => $"{(create ? "create" : "update")} {kind.Replace('_', ' ')} '{name}'";

    public static string Reason(IReadOnlyList<NativeEffectFact> effects)
        => Reason(effects, "Nothing was changed, and the change is retried on the next model change.");

    private static string Reason(IReadOnlyList<NativeEffectFact> effects, string askedAgain)
        => "Revit refused this change because it would also " + Listed(effects)
            + ", a change this write may not make. " + askedAgain;

    public static string Listed(IReadOnlyList<NativeEffectFact> effects)
    {
        System.ArgumentNullException.ThrowIfNull(effects);

        // Identical phrases are named once.
        var phrases = effects
            .Select(Phrase)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // Example: five distinct phrases keep the first three and append "2 more".
        var listed = phrases.Take(NamedEffectLimit).ToList();
        if (phrases.Length > NamedEffectLimit)
        {
            listed.Add($"{phrases.Length - NamedEffectLimit} more");
        }

        // A single item stands alone; several read as "a, b and c", with the overflow count as the
        // last item.
        return listed.Count == 1
            ? listed[0]
            : string.Join(", ", listed.SkipLast(1)) + " and " + listed[^1];
    }

    private static string Phrase(NativeEffectFact fact)
    {
        var change = fact.Change switch
        {
            NativeEffectChange.Added => "add",
            NativeEffectChange.Deleted => "delete",
            _ => "change",
        };
        // A plan view omits its category, since its kind already reads "plan view".
        var category = string.IsNullOrWhiteSpace(fact.Category) || fact.ClassName == "ViewPlan"
            ? ""
            : fact.Category + " ";
        // IsType only applies to classes not matched by name, so a FamilySymbol stays "family
        // type".
        var kind = fact.ClassName switch
        {
            "FamilySymbol" => "family type",
            "Family" => "family",
            "ViewPlan" => "plan view",
            _ when fact.IsType => "type",
            _ => "element",
        };

        // Example: Deleted, category "Doors", class "FamilySymbol", name "Single" gives "delete
        // the Doors family type 'Single'".
        return string.IsNullOrWhiteSpace(fact.Name)
            ? $"{change} an unnamed {category}{kind}"
            : $"{change} the {category}{kind} '{fact.Name}'";
    }
}
