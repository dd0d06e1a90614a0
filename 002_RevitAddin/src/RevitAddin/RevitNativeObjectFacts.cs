using Autodesk.Revit.DB;

namespace RevitAddin;

/// <summary>
/// Reads the typed facts the residue classification requests from a real
/// element.
/// </summary>
internal static class RevitNativeObjectFacts
{
    internal static RevitAddin.Core.NativeEffectFacts Of(Element element, bool addedByOperation)
    {
        // OwnReferenceIsPrivate is false for every non-sketch-plane. A sketch plane with no
        // dependents at all counts as private, since All holds on an empty list.
        var isSketchPlane = element is SketchPlane plane;
        // StoresData counts every schema, including writable ones that ReadStorage skips.
        return new RevitAddin.Core.NativeEffectFacts(
            AddedByOperation: addedByOperation,
            Exists: true,
            Kind: KindOf(element),
            HasCategory: element.Category is not null,
            HasOwnerView: element.OwnerViewId != ElementId.InvalidElementId,
            HasType: element.GetTypeId() != ElementId.InvalidElementId,
            HasStorage: element.GetEntitySchemaGuids().Count > 0,
            HasWritableParameter: element.Parameters.Cast<Parameter>()
                .Any(parameter => !parameter.IsReadOnly),
            // A sketch plane whose only dependents are itself.
            HostsNothing: isSketchPlane
                && ((SketchPlane)element).GetDependentElements(null)
                    .All(id => id == element.Id));
    }

    /// <summary>
    /// The facts of an element that no longer exists: not saved, not
    /// categorized, not view-owned, not typed, no stored data, no writable
    /// parameter, and of unknown kind.
    /// </summary>
    internal static RevitAddin.Core.NativeEffectFacts Absent(bool addedByOperation) =>
        new(
            AddedByOperation: addedByOperation,
            Exists: false,
            Kind: RevitAddin.Core.NativeObjectKind.Unknown,
            HasCategory: false,
            HasOwnerView: false,
            HasType: false,
            HasStorage: false,
            HasWritableParameter: false);

    /// <summary>
    /// The answer depends only on the element's facts, since addedByOperation is fixed to false.
    /// </summary>
    internal static bool HasNoAuthorableSurface(Element element) => Of(element, false).HasNoAuthorableSurface;

    /// <summary>
    /// A dimension in the constraints category, as Revit keeps for sketch
    /// lines.
    /// </summary>
    internal static bool IsAutomaticSketchDimension(Element element) =>
        KindOf(element) == RevitAddin.Core.NativeObjectKind.AutomaticSketchDimension;

    /// <summary>
    /// A plain Element in one of the MEP centerline categories that has no
    /// sub-elements.
    /// </summary>
    internal static bool IsRunCenterLine(Element element) =>
        element.GetType() == typeof(Element)
        && element.Category?.BuiltInCategory is BuiltInCategory.OST_DuctCurvesCenterLine
            or BuiltInCategory.OST_FlexDuctCurvesCenterLine
            or BuiltInCategory.OST_PipeCurvesCenterLine
            or BuiltInCategory.OST_FlexPipeCurvesCenterLine
            or BuiltInCategory.OST_DuctFittingCenterLine
            or BuiltInCategory.OST_PipeFittingCenterLine
            or BuiltInCategory.OST_CableTrayCenterLine
            or BuiltInCategory.OST_CableTrayFittingCenterLine
            or BuiltInCategory.OST_ConduitCenterLine
            or BuiltInCategory.OST_ConduitFittingCenterLine
        && element.GetSubelements().Count == 0;

    /// <summary>
    /// <paramref name="dependent"/> is a run centerline and
    /// <paramref name="owner"/> is an MEP curve or a family instance.
    /// </summary>
    internal static bool IsRunCenterLinePart(Element owner, Element dependent) =>
        owner is MEPCurve or FamilyInstance && IsRunCenterLine(dependent);

    /// <summary>
    /// The run centerlines among the dependent elements of
    /// <paramref name="owner"/>.
    /// </summary>
    internal static IEnumerable<Element> RunCenterLines(Element owner)
    {
        // For any other owner, dependents are never queried.
        if (owner is not (MEPCurve or FamilyInstance))
            return [];
        // Dependent ids that no longer resolve give null, and OfType drops them.
        return owner.GetDependentElements(null).Select(owner.Document.GetElement).OfType<Element>()
            .Where(part => IsRunCenterLinePart(owner, part));
    }

    /// <summary>
    /// As with HasNoAuthorableSurface, this is evaluated with addedByOperation fixed to false.
    /// </summary>
    internal static bool IsRevitsBookkeeping(Element element) => Of(element, false).IsRevitsBookkeeping;

    /// <summary>
    /// The facts of a plain <see cref="Element"/> that has no authorable
    /// surface, or null for any other element.
    /// </summary>
    internal static RevitAddin.Core.NativeEffectFacts? CollectableBookkeepingFacts(Element element)
    {
        // This is an exact type check, so subclasses of Element always return null even when they
        // have no authorable surface.
        if (element.GetType() != typeof(Element))
            return null;
        var facts = Of(element, false);
        return facts.HasNoAuthorableSurface ? facts : null;
    }

    /// <summary>
    /// The kind of an element. A plain <see cref="Element"/> is of kind
    /// Element; any other element is matched by its type, most-derived
    /// first: every ViewSchedule is also a View.
    /// </summary>
    private static RevitAddin.Core.NativeObjectKind KindOf(Element element)
    {
        // This is an exact type check. Subclasses fall through to the switch and never take the
        // Element kind.
        if (element.GetType() == typeof(Element))
            return RevitAddin.Core.NativeObjectKind.Element;
        // The first matching arm wins, so order matters. ViewSchedule precedes View, and the
        // FamilySymbol arm precedes ElementType because every FamilySymbol is an ElementType. A
        // symbol listed among its family's symbol ids falls through to TopLevelFamilyType.
        return element switch
        {
            ViewSchedule => RevitAddin.Core.NativeObjectKind.Schedule,
            View { IsTemplate: false, ViewType: ViewType.SystemBrowser } =>
                RevitAddin.Core.NativeObjectKind.Sheet,
            ParameterElement => RevitAddin.Core.NativeObjectKind.SharedParameter,
            Material => RevitAddin.Core.NativeObjectKind.Material,
            Dimension { Category: { BuiltInCategory: BuiltInCategory.OST_Constraints } } =>
                RevitAddin.Core.NativeObjectKind.AutomaticSketchDimension,
            LinePatternElement or FillPatternElement or GraphicsStyle or AppearanceAssetElement
                or PropertySetElement => RevitAddin.Core.NativeObjectKind.DisplayBandDefinition,
            SketchPlane => RevitAddin.Core.NativeObjectKind.SketchPlane,
            ModelCurve { Category: { BuiltInCategory: BuiltInCategory.OST_SketchLines } } =>
                RevitAddin.Core.NativeObjectKind.HostGraphics,
            FamilySymbol s when s.Family is not null && !s.Family.GetFamilySymbolIds().Contains(s.Id) =>
                RevitAddin.Core.NativeObjectKind.NestedFamilyType,
            ElementType or Family => RevitAddin.Core.NativeObjectKind.TopLevelFamilyType,
            _ => RevitAddin.Core.NativeObjectKind.Unknown
        };
    }
}
