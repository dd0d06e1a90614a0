namespace RevitAddin.Core;

/// <summary>
/// Which loaded elevator family (and type) a create resolves to (<c>authored-path.md</c> - Elevator creation)
/// (<c>design-modeling.md</c> - Elevator): the choice resolves the loaded symbol by the command's authored
/// identities.
/// </summary>
public static class ElevatorSymbolResolution
{
    /// <summary>Resolves by family and type when the command names a family, else matches the family type name
    /// loosely (<see cref="FamilyIdentitySelection.MatchLoose{TIdentity}"/>).</summary>
    public static ComponentSymbolChoice<T> Resolve<T>(CreateElevatorCommand command, IReadOnlyList<T> available)
        where T : class, IFamilyIdentity
    {
        System.ArgumentNullException.ThrowIfNull(command);
        // A named family takes the strict path; the type is required only when TypeName itself is
        // set, not when it fell back to FamilyTypeName.
        if (!command.Family.IsEmpty)
            return ComponentSymbolResolution.Resolve(
                command.Family, LookupTypeName(command), available, !command.TypeName.IsEmpty);
        // Without a family, only the loose family-type-name match is tried and both lists come
        // back empty.
        return new ComponentSymbolChoice<T>(
            FamilyIdentitySelection.MatchLoose(command.FamilyTypeName.Value, available),
            Array.Empty<string>(), Array.Empty<string>());
    }

    /// <summary>Whether an existing document symbol still holds the resolved identities
    /// (<c>revit-ownership.md</c> - Verification), with the same loose fallback as
    /// <see cref="Resolve{T}"/>.</summary>
    public static bool Holds(IFamilyIdentity live, CreateElevatorCommand command, int liveFamilyTypeCount = 0)
    {
        System.ArgumentNullException.ThrowIfNull(command);
        // The re-export's authoritative path
        // (ifc-ownership.md - The re-export contract).
        if (HostTypeResolution.IdentityHolds(
                command.Authority, live, command.Family, LookupTypeName(command)) is { } held)
            return held;
        // Reached only when the authoritative check gives no answer; the explicit-family branch
        // then mirrors Resolve.
        if (!command.Family.IsEmpty)
            return ComponentSymbolResolution.Holds(
                live, command.Family, LookupTypeName(command), !command.TypeName.IsEmpty, liveFamilyTypeCount);
        // Loose fallback: the live symbol holds if the loose match finds it.
        return FamilyIdentitySelection.MatchLoose<IFamilyIdentity>(
            command.FamilyTypeName.Value, new[] { live }) != null;
    }

    /// <summary>
    /// An explicit TypeName wins; otherwise the family type name stands in as the type to look up.
    /// </summary>
    private static RevitName LookupTypeName(CreateElevatorCommand command)
        => command.TypeName.IsEmpty ? command.FamilyTypeName : command.TypeName;

    /// <summary>The <see cref="LibraryFamilyMiss.Decide{T}"/> decision on a missing elevator family, with the
    /// needs-input result and the missing-family warning as its fallback.</summary>
    public static (CreateResult Result, InapplicableIntent? Warning)
        Missing(CreateElevatorCommand command, bool familyInProject) => LibraryFamilyMiss.Decide(
            command, familyInProject, (CreateResult.DeferredNeedsUserInput, MissingFamilyIntent(command)));

    /// <summary>No loaded elevator family - no symbol to place a cab with - so the gap
    /// is reported naming the family the caller asked for (<c>revit-ownership.md</c>
    /// - an element that does not reverse translate is reported with the reason). The DSL and IFC still carry
    /// the elevator either way.</summary>
    public static InapplicableIntent MissingFamilyIntent(CreateElevatorCommand command)
    {
        System.ArgumentNullException.ThrowIfNull(command);
        string requested = LibraryFamilyLoading.Requested(command);
        // Reported as high severity under the family_type field, with the requested name as the
        // lost value.
        return new InapplicableIntent(
            command.SourceName, "family_type", requested, "(no elevator family placed)",
            MissingFamilyReason(requested),
            "high");
    }

    /// <summary>The loss reason for a missing elevator family (<see cref="MissingFamilyIntent"/>): naming the
    /// requested type when the caller set one, else asking for one to be designated so Revit can place the cab.</summary>
    public static string MissingFamilyReason(string? familyTypeName) => String.IsNullOrWhiteSpace(familyTypeName)
        ? "no elevator family_type is set on this elevator; designate an elevator family (or load one into the "
          + "project and set it) so Revit can place a faithful cab. The DSL and IFC still carry the elevator "
          + "(exported as IfcTransportElement), so nothing is lost."
        : $"elevator family type '{familyTypeName}' is not loaded in the document; load it (or pick a loaded "
          + "type) so Revit can place the cab. The DSL and IFC still carry the elevator (exported as "
          + "IfcTransportElement), so nothing is lost.";
}
