/*
 * Binds the IFC pset parameters and a door/window tag parameter into a Revit document as shared
 * instance parameters, and records proof that the bindings are complete. EnsureBound points the
 * application at a temporary, header-only shared-parameter file and reads the document's current
 * bindings. Inside one transaction it then creates, reuses, widens or leaves unbound each
 * parameter, keeping a deterministic GUID per name. After the commit it restores the user's file
 * setting and captures BindingEvidence: ids, names, data types and categories, or null when any
 * requirement is unmet. EnsureBoundBeforeWriting keeps that evidence per document and skips
 * rebinding while it still matches.
 */
using System.Runtime.CompilerServices;
using Serilog;
using RevitAddin.Core;

namespace RevitAddin;

public sealed class RevitIfcPsetParameters
{
    /// <summary>
    /// Per-document cache of the last complete evidence. The weak table lets a closed Document be
    /// collected without anyone removing its entry.
    /// </summary>
    private static readonly ConditionalWeakTable<Autodesk.Revit.DB.Document, BindingEvidence>
        BoundDocuments = new();
    /// <summary>
    /// Group name inside the temporary shared-parameter file. The file is written fresh on every
    /// run, so the group is normally created rather than found.
    /// </summary>
    private const string GroupName = "FennoRa";
    /// <summary>
    /// Process-wide set of "documentKey|category" and "documentKey|widen|name" keys that have
    /// already logged a Warning. Later repeats log at Verbose. It is shared by all instances, so
    /// every access goes through the lock object below.
    /// </summary>
    private static readonly HashSet<string> WarnedBindRefusals = new(
        StringComparer.Ordinal);
    private static readonly object WarnedBindRefusalsGate = new();
    /// <summary>
    /// The tag property belongs to no pset, so it is defined here and flows through BindParameter
    /// like any pset property. Its RevitParameter "IfcTag" selects the IdentityData group on
    /// insert.
    /// </summary>
    private static readonly IfcUserDefinedPsets.PropertyDefinition IfcTagProperty = new(
        "Tag", "Text", "IfcTag");
    /// <summary>
    /// Names that IsIntegrationParameter accepts: every required pset parameter plus the tag.
    /// Matching is ordinal, so names that differ only by case do not match.
    /// </summary>
    private static readonly HashSet<string> IntegrationParameterNames =
        IfcUserDefinedPsets.RequiredParameters()
        .Select(static parameter => parameter.RevitParameter)
        .Append("IfcTag")
        .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Counts full enumerations of the binding map across all instances. ReadBindingsByName and
    /// CaptureBoundEvidence each add one, so a run that reaches capture adds two.
    /// </summary>
    internal static long BindingCollectionCount { get; private set; }

    /// <summary>
    /// Non-null only after a committed run in which every required, non-refused binding covers its
    /// categories. Each EnsureBound resets it first, so a run that throws leaves it null.
    /// </summary>
    internal BindingEvidence? BoundEvidence { get; private set; }
    private readonly Autodesk.Revit.DB.Document _doc;
    private readonly ILogger _log;
    /// <summary>
    /// Optional sink; when present, RefuseWiden reports each refused widening to it.
    /// </summary>
    private readonly IInapplicableIntentSink? _findings;
    /// <summary>
    /// Parameters whose GUID already has a definition in the document but no binding. They enter
    /// the evidence with null Categories, so IsCurrent demands that they stay unbound.
    /// </summary>
    private readonly Dictionary<string, BoundParameter> _unbound = new(
        StringComparer.Ordinal);
    /// <summary>
    /// Names whose widening was refused. They are left out of both the evidence and the requirement
    /// count, so a refusal alone does not make the evidence null.
    /// </summary>
    private readonly HashSet<string> _refusedWidens = new(
        StringComparer.Ordinal);
    /// <summary>
    /// Element ids of internal definitions that a successful ReInsert widened.
    /// EnsureBoundBeforeWriting returns them to its caller.
    /// </summary>
    private readonly List<long> _widened = [];

    public RevitIfcPsetParameters(
        Autodesk.Revit.DB.Document doc,
        ILogger log,
        IInapplicableIntentSink? findings = null)
    {
        // The document and logger are mandatory. The findings sink may be null.
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _findings = findings;
    }

    /// <summary>
    /// Public entry point. It binds every parameter but removes Project Information from each
    /// pset's categories. It returns the number of new or widened bindings.
    /// </summary>
    public int EnsureBound() => EnsureBound(
        includeProjectInformation: false);

    /// <summary>
    /// Binds only the root (project-metadata) parameters, keeps Project Information in the category
    /// sets, and skips the tag.
    /// </summary>
    internal void EnsureRootBound() => EnsureBound(
        includeProjectInformation: true, rootOnly: true);

    /// <summary>
    /// Same as EnsureBound, except that Project Information stays in each pset's category set.
    /// </summary>
    internal int EnsureBoundForExport() => EnsureBound(
        includeProjectInformation: true);

    /// <summary>
    /// Runs before values are written. It returns the ids widened by this call, or an empty array
    /// when the cached evidence still matches and no binding work ran. Binding uses EnsureBound, so
    /// Project Information is excluded.
    /// </summary>
    internal static IReadOnlyCollection<long>
        EnsureBoundBeforeWriting(
        Autodesk.Revit.DB.Document document,
        ILogger log,
        IInapplicableIntentSink findings)
    {
        // Fast path: the evidence is rechecked against the live document, not trusted by age.
        if (BoundDocuments.TryGetValue(document, out var evidence) &&
            evidence.IsCurrent(document))
            return Array.Empty<long>();

        // A fresh binder, so its widened-id list holds only this call's widenings.
        var binder = new RevitIfcPsetParameters(document, log, findings);
        binder.EnsureBound();
        var newEvidence = binder.BoundEvidence;
        // Only complete evidence is cached. An incomplete run removes any older entry, so the next
        // write rebinds instead of trusting stale evidence.
        if (newEvidence is not null)
            BoundDocuments.AddOrUpdate(document, newEvidence);
        else BoundDocuments.Remove(document);
        return binder._widened;
    }

    private int EnsureBound(bool includeProjectInformation,
        bool rootOnly = false)
    {
        // The write guard is checked before any state changes or the application's file setting is
        // touched.
        RevitDocumentWriteGuard.Demand(_doc);
        // Resetting here keeps an earlier call on the same instance from leaking evidence or
        // unbound entries into this run.
        BoundEvidence = null;
        _unbound.Clear();
        var app = _doc.Application;
        // Restored in the finally block, so the user's shared-parameter file setting survives
        // exceptions from the binding work.
        var saved = app.SharedParametersFilename;
        var tmp = Path.GetTempFileName();
        try
        {
            // Header-only file: version 2, no groups and no parameters. Definitions created this
            // run land in this throwaway file and are deleted with it. Identity in the document
            // rests on the deterministic GUIDs, not on this file.
            File.WriteAllText(tmp,
                "# This is a Revit shared parameter file.\n" +
                "*META\tVERSION\tMINVERSION\nMETA\t2\t1\n" +
                "*GROUP\tID\tNAME\n" +
                "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\t" +
                "VISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\n");
            app.SharedParametersFilename = tmp;
            // Revit can return null here; BindParameters turns that into an exception.
            var sharedFile = app.OpenSharedParameterFile();
            return BindParameters(sharedFile, includeProjectInformation,
                rootOnly);
        }
        finally
        {
            app.SharedParametersFilename = saved;
            // Runs after the setting is restored, so Revit no longer points at the file when it is
            // deleted.
            File.Delete(tmp);
        }
    }

    /// <summary>
    /// Walks every pset definition and builds the category set for each one. For every property it
    /// calls BindParameter, then binds the tag, all in one transaction. It commits and captures
    /// evidence from the requirements gathered along the way.
    /// </summary>
    private int BindParameters(
        Autodesk.Revit.DB.DefinitionFile sharedFile,
        bool includeProjectInformation, bool rootOnly)
    {
        if (sharedFile is null)
            throw new InvalidOperationException(
                "Revit could not open the temporary shared-parameter " +
                "definitions.");

        // On a fresh file the lookup yields null and the group is created.
        var group = sharedFile.Groups.get_Item(GroupName)
                   ?? sharedFile.Groups.Create(GroupName);
        // Computed once and reused for every pset that binds to all model categories.
        var allBindable = BindableModelCategories();
        var bound = 0;
        // Maps each parameter name to the category ids it must be bound to. A name used by several
        // psets gets the union of their sets. CaptureBoundEvidence checks the committed map
        // against this.
        var requirements = new Dictionary<string,
            HashSet<long>>(StringComparer.Ordinal);
        // Snapshot of the existing bindings, read before the transaction. BindParameter updates it
        // after each insert or widening, so later psets compare against the new state.
        var bindings = ReadBindingsByName();
        using (var tx = RevitDocumentWriteGuard.NewTransaction(
            _doc,
            FennoRaTransactionName.For(TransactionOp.SharedParameter,
                "IFC Pset Params")))
        {
            // A start failure throws before anything is written. Because the transaction is in a
            // using block, any exception below that skips the commit disposes it uncommitted.
            if (tx.Start() != Autodesk.Revit.DB.TransactionStatus.Started)
                throw new InvalidOperationException(
                    "Revit could not start shared-parameter binding.");
            foreach (var pset in IfcUserDefinedPsets.Definitions)
            {
                // A root-only run skips any pset that has no root property.
                if (rootOnly &&
                    !pset.Properties.Any(prop => IsRootParameter(
                        prop.RevitParameter)))
                    continue;
                // When a pset sets BindingIfcEntities, those entities override IfcEntities for the
                // category lookup.
                var ifcCategories = pset.BindingIfcEntities
                    ?? pset.IfcEntities;
                // Order of precedence: a single BindsOnlyTo category, then every owned category,
                // then the entity map. BindsToEveryModelCategory adds all bindable model
                // categories on top of whichever set was chosen.
                var categories = pset.BindsOnlyTo is { } onlyCategory
                    ? CategoryAlone(onlyCategory)
                    : pset.BindsToEveryOwnedCategory
                        ? EveryOwnedCategory(ifcCategories)
                        : CategoriesFor(ifcCategories);
                if (pset.BindsToEveryModelCategory)
                    foreach (var category in allBindable)
                        InsertCategory(categories, category);
                // For example, a pset whose only entity is IfcBuilding maps to Project
                // Information. Under EnsureBound that category is erased, the set becomes empty,
                // and the pset is skipped below.
                if (!includeProjectInformation)
                {
                    var projectInformation =
                        Autodesk.Revit.DB.Category.GetCategory(_doc,
                        Autodesk.Revit.DB.BuiltInCategory
                            .OST_ProjectInformation);
                    if (projectInformation is not null &&
                        categories.Contains(projectInformation))
                        categories.Erase(projectInformation);
                }
                // No requirement is recorded for a skipped pset's properties, because
                // BindParameter is never called for them.
                if (categories.IsEmpty) continue;
                foreach (var prop in pset.Properties)
                {
                    if (rootOnly && !IsRootParameter(prop.RevitParameter))
                        continue;
                    // The count covers only new inserts and successful widenings, not bindings
                    // that were already sufficient.
                    if (BindParameter(
                        group, prop, categories, requirements, bindings))
                        bound++;
                }
            }
            // The link/tag parameter is reciprocal host identity, not a
            // property of any IFC entity, so no pset names it.
            // Bound here, the tag rides the same all-or-nothing
            // transaction as the pset parameters and a first write
            // commits the tag with its values. Root builds skip it.
            if (!rootOnly && BindParameter(
                group, IfcTagProperty,
                CategoriesFor(new[] { "IfcDoor", "IfcWindow" }),
                requirements, bindings))
                bound++;

            // A failed commit throws, so no evidence is captured for this run.
            if (tx.Commit() != Autodesk.Revit.DB.TransactionStatus.Committed)
                throw new InvalidOperationException(
                    "Revit did not commit the required shared-parameter " +
                    "bindings.");
        }
        // Captured after the commit, so the evidence describes the bindings as committed.
        BoundEvidence = CaptureBoundEvidence(requirements);
        if (BoundEvidence is null)
            _log.Warning(
                "[ifc-psets] required bindings are incomplete; subsequent " +
                "opening writes will recheck them");
        // Information when something changed, Verbose when the run was a no-op.
        _log.Write(bound > 0 ? Serilog.Events.LogEventLevel.Information :
                Serilog.Events.LogEventLevel.Verbose,
            "[ifc-psets] bound {Count} new IFC-pset shared parameter(s)",
            bound);
        return bound;
    }

    /// <summary>
    /// Records the property's required categories, then follows one of three paths: verify or widen
    /// an existing binding, keep an unbound definition, or insert a new binding. It returns true
    /// only when the binding map changed.
    /// </summary>
    private bool BindParameter(
        Autodesk.Revit.DB.DefinitionGroup group,
        IfcUserDefinedPsets.PropertyDefinition prop,
        Autodesk.Revit.DB.CategorySet categories,
        Dictionary<string,
            HashSet<long>> requirements,
        Dictionary<string, (Autodesk.Revit.DB.Definition Definition,
            Autodesk.Revit.DB.ElementBinding Binding)> bindings)
    {
        // The requirement is recorded before any early return. Kept, refused and failed parameters
        // therefore still take part in the evidence check.
        if (!requirements.TryGetValue(prop.RevitParameter, out var ids))
        {
            ids = [];
            requirements.Add(prop.RevitParameter, ids);
        }
        ids.UnionWith(categories.Cast<Autodesk.Revit.DB.Category>()
            .Select(category => category.Id.Value));

        // An existing binding is matched by name, using the snapshot taken before the transaction.
        if (bindings.TryGetValue(prop.RevitParameter, out var existing))
        {
            var wantedIds = categories.Cast<Autodesk.Revit.DB.Category>()
                .Select(s => s.Id.Value).ToHashSet();
            // Root parameters and the survey-frame-axes parameter are never widened. They must
            // already have the deterministic GUID and the expected data type, and an instance
            // binding to exactly the wanted categories.
            if (IsRootParameter(prop.RevitParameter) ||
                prop.RevitParameter == "FennoRa_SiteSurveyFrameAxes")
            {
                var identity = existing.Definition as
                    Autodesk.Revit.DB.InternalDefinition;
                var current = identity is null ? null :
                    _doc.GetElement(identity.Id) as
                    Autodesk.Revit.DB.SharedParameterElement;
                if (current is not null &&
                    current.GuidValue == DeterministicGuid(
                        prop.RevitParameter) &&
                    existing.Definition.GetDataType() == SpecFor(
                        prop.DataType) &&
                    existing.Binding is
                        Autodesk.Revit.DB.InstanceBinding instance &&
                    instance.Categories.Cast<Autodesk.Revit.DB.Category>()
                        .Select(category => category.Id.Value).ToHashSet()
                        .SetEquals(wantedIds)) return false;
                // Throwing here abandons the transaction before the commit, so nothing from this
                // run is committed and the existing parameter stays as it was.
                throw new InvalidOperationException(
                    "Project Information parameter " +
                    prop.RevitParameter +
                    " has an incompatible definition; it was preserved.");
            }
            // Any other existing parameter is widened only by the categories it lacks.
            var widened = WidenBinding(
                existing.Definition, existing.Binding, categories,
                prop.RevitParameter);
            // After a successful ReInsert, the cached entry is replaced with the document's new
            // binding, so a later pset naming the same parameter sees the widened set.
            if (widened) bindings[prop.RevitParameter] = (
                existing.Definition,
                (Autodesk.Revit.DB.ElementBinding)_doc.ParameterBindings.get_Item(
                    existing.Definition));
            return widened;
        }

        // A definition with this GUID exists in the document but has no binding under this name.
        // It is left unbound and recorded, not rebound.
        if (KeepUnboundParameter(prop.RevitParameter)) return false;

        // The deterministic GUID makes a re-created definition land on the same identity as any
        // earlier one.
        var options = new Autodesk.Revit.DB.ExternalDefinitionCreationOptions(
            prop.RevitParameter, SpecFor(prop.DataType))
        {
            GUID = DeterministicGuid(prop.RevitParameter),
            // Optional digest columns expose "absent" as an empty instance
            // value, not as false/zero/unknown. Keep positive values visible.
            HideWhenNoValue = IsNullableRootParameter(prop.RevitParameter) ||
                HideWhenEmptyParameters.Names.Contains(prop.RevitParameter)
        };
        // Reuses a same-named definition already in the temporary group; otherwise it creates one.
        var definition = group.Definitions.get_Item(prop.RevitParameter)
                         as Autodesk.Revit.DB.ExternalDefinition
                         ?? group.Definitions.Create(options)
                             as Autodesk.Revit.DB.ExternalDefinition;
        // The fire rating stays visible even when it has no value.
        if (prop.IfcName == "FireRating") definition!.HideWhenNoValue = false;

        // One instance binding covers the whole category set of this property.
        var bindingInstance = _doc.Application.Create.NewInstanceBinding(categories);
        try
        {
            // Reciprocal host tags are tag-system data in Revit's native IFC
            // exporter contract.
            var inserted = _doc.ParameterBindings.Insert(
                definition, bindingInstance,
                prop.RevitParameter == "IfcTag"
                    ? Autodesk.Revit.DB.GroupTypeId.IdentityData
                    : Autodesk.Revit.DB.GroupTypeId.Data);
            if (inserted)
            {
                // Reads the document's own definition back by GUID, so the cache holds the
                // internal definition rather than the external one from the temporary file. A
                // missing element throws and abandons the whole transaction.
                var newDef = (Autodesk.Revit.DB.SharedParameterElement.Lookup(
                    _doc, definition.GUID)
                    ?? throw new InvalidOperationException(
                        "The inserted shared parameter has no native " +
                        "definition.")).GetDefinition();
                bindings[prop.RevitParameter] = (
                    newDef,
                    (Autodesk.Revit.DB.ElementBinding)_doc.ParameterBindings.get_Item(newDef));
            }
            return inserted;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            // The requirement recorded above stays in place while no binding exists.
            // CaptureBoundEvidence will then find fewer entries than requirements and return null.
            _log.Warning(ex,
                "[ifc-psets] Revit refused to bind {Parameter}; it will " +
                "silently no-op on write. Screen its category in " +
                "RevitOwnedCategories.Unbindable with the measured reason",
                prop.RevitParameter);
            return false;
        }
    }

    /// <summary>Root facts are project metadata, independent of any spatial
    /// element and of any IFC4 element-pset relation.</summary>
    internal static bool IsRootParameter(string name) =>
        ProjectInformationCarriers.Carriers.Any(
            carrier => !carrier.Native && carrier.Parameter == name);

    /// <summary>
    /// These root values can be absent, so they are hidden when empty. An unset value then shows
    /// blank rather than as a false or zero reading.
    /// </summary>
    private static bool IsNullableRootParameter(string name) =>
        name is "FennoRa_Sprinklered" or "FennoRa_Lod";

    /// <summary>
    /// A parameter counts as an integration parameter only if it is shared, its name is in the set,
    /// and its GUID equals the deterministic GUID for that name. A user parameter with the same
    /// name but another GUID fails the test.
    /// </summary>
    internal static bool IsIntegrationParameter(
        Autodesk.Revit.DB.Parameter parameter) =>
        parameter.IsShared &&
        IntegrationParameterNames.Contains(parameter.Definition.Name) &&
        parameter.GUID == DeterministicGuid(parameter.Definition.Name);

    /// <summary>Capture this document's exact map without changing it.</summary>
    internal sealed record BindingEvidence(
        Autodesk.Revit.DB.Document Document,
        IReadOnlyList<BoundParameter> Parameters)
    {
        /// <summary>
        /// Rechecks each recorded parameter against the live document and returns false at the
        /// first difference.
        /// </summary>
        internal bool IsCurrent(Autodesk.Revit.DB.Document document)
        {
            // Evidence from another document instance never counts, even for the same file.
            if (!ReferenceEquals(Document, document)) return false;
            foreach (var expected in Parameters)
            {
                // The id must still resolve to a ParameterElement with the same UniqueId. This
                // catches deletion, and an id now used by a different element.
                if (document.GetElement(
                    new Autodesk.Revit.DB.ElementId(expected.Id)) is not
                    Autodesk.Revit.DB.ParameterElement element ||
                    element.UniqueId != expected.UniqueId)
                    return false;
                var definition = element.GetDefinition();
                // A renamed definition or a changed data type invalidates the evidence.
                if (definition.Name != expected.Name ||
                    definition.GetDataType().TypeId != expected.DataType)
                    return false;
                var binding = document.ParameterBindings.get_Item(definition);
                // Bound parameters need an instance binding with exactly the recorded categories.
                // Any change, including a user widening it, forces a rebind.
                if (expected.Categories is not null &&
                    (binding is not Autodesk.Revit.DB.InstanceBinding instance ||
                     !expected.Categories.SetEquals(
                        instance.Categories
                            .Cast<Autodesk.Revit.DB.Category>()
                            .Select(category => category.Id.Value))))
                    return false;
                // Parameters kept unbound must still have no binding at all.
                if (expected.Categories is null && binding is not null)
                    return false;
            }
            return true;
        }
    }

    /// <summary>The exact shared-parameter identity and instance categories
    /// that this Revit document must retain.</summary>
    internal sealed record BoundParameter(
        long Id,
        string UniqueId,
        string Name,
        string DataType,
        IReadOnlySet<long>? Categories);

    /// <summary>
    /// Looks the definition up by its deterministic GUID. If it exists, it is recorded with null
    /// categories and a warning, and true tells BindParameter not to bind it.
    /// </summary>
    private bool KeepUnboundParameter(string name)
    {
        var element = Autodesk.Revit.DB.SharedParameterElement.Lookup(
            _doc, DeterministicGuid(name));
        if (element is null) return false;
        var definition = element.GetDefinition();
        _unbound[name] = new BoundParameter(
            element.Id.Value,
            element.UniqueId,
            name,
            definition.GetDataType().TypeId,
            Categories: null);
        _log.Warning(
            "[ifc-psets] {Parameter} has a definition but no binding; kept " +
            "unbound until restored in Revit",
            name);
        return true;
    }

    /// <summary>
    /// Builds the evidence from the committed binding map, starting from the unbound entries. The
    /// recorded categories are the ones actually bound, which may be wider than required.
    /// </summary>
    private BindingEvidence? CaptureBoundEvidence(
        IReadOnlyDictionary<string, HashSet<long>> requirements)
    {
        var parameters = new Dictionary<string, BoundParameter>(_unbound,
            StringComparer.Ordinal);
        BindingCollectionCount++;
        var iterator = _doc.ParameterBindings.ForwardIterator();
        while (iterator.MoveNext())
        {
            // Skips external definitions, refused names and parameters with no requirement.
            if (iterator.Key is not Autodesk.Revit.DB.InternalDefinition
                definition || _refusedWidens.Contains(definition.Name) ||
                !requirements.TryGetValue(
                    definition.Name, out var required)) continue;
            // A required parameter held by a type binding, or with no element behind its
            // definition, makes the evidence null.
            if (iterator.Current is not
                Autodesk.Revit.DB.InstanceBinding instance ||
                _doc.GetElement(definition.Id) is not
                    Autodesk.Revit.DB.ParameterElement element)
                return null;
            var boundIds = instance.Categories
                .Cast<Autodesk.Revit.DB.Category>()
                .Select(category => category.Id.Value).ToHashSet();
            // Null when the bound categories fail to cover the requirement, or when TryAdd meets a
            // name already present, such as a second binding with that name or an entry kept
            // unbound.
            if (!required.IsSubsetOf(boundIds) ||
                !parameters.TryAdd(definition.Name,
                    new BoundParameter(
                        element.Id.Value,
                        element.UniqueId,
                        definition.Name,
                        definition.GetDataType().TypeId,
                        boundIds)))
                return null;
        }
        // Evidence needs one entry per required, non-refused name. For example, with 10
        // requirements and 1 refusal, exactly 9 entries give evidence and 8 give null.
        var missingCount = requirements.Keys.Count(
            name => !_refusedWidens.Contains(name));
        return parameters.Count == missingCount ? new BindingEvidence(
            _doc, parameters.Values.ToArray()) : null;
    }

    /// <summary>
    /// Indexes the current bindings by definition name. The first binding seen for a name wins, and
    /// entries that are not ElementBindings are skipped.
    /// </summary>
    private Dictionary<string, (Autodesk.Revit.DB.Definition Definition,
        Autodesk.Revit.DB.ElementBinding Binding)> ReadBindingsByName()
    {
        var indexed = new Dictionary<string,
            (Autodesk.Revit.DB.Definition, Autodesk.Revit.DB.ElementBinding)>(
            StringComparer.Ordinal);
        BindingCollectionCount++;
        var iterator = _doc.ParameterBindings.ForwardIterator();
        while (iterator.MoveNext())
            if (iterator.Key is { } definition &&
                iterator.Current is Autodesk.Revit.DB.ElementBinding binding)
                indexed.TryAdd(definition.Name, (definition, binding));
        return indexed;
    }

    /// <summary>
    /// Adds the wanted categories that are missing by category Id, keeping the existing ones. It
    /// returns true only when ReInsert replaced the binding.
    /// </summary>
    private bool WidenBinding(Autodesk.Revit.DB.Definition definition,
        Autodesk.Revit.DB.ElementBinding existing,
        Autodesk.Revit.DB.CategorySet wanted, string parameterName)
    {
        var bound = existing.Categories.Cast<Autodesk.Revit.DB.Category>().ToList();
        var missing = wanted.Cast<Autodesk.Revit.DB.Category>().Where(
            want => !bound.Any(have => have.Id == want.Id)).ToList();
        // An existing binding that already covers every wanted category is left alone and does not
        // count as bound.
        if (missing.Count == 0) return false;

        if (existing is Autodesk.Revit.DB.TypeBinding)
        {
            // Crossing the type/instance line would preserve the name while
            // changing the binding kind of a parameter someone else made.
            RefuseWiden(parameterName, missing,
                "a person's TYPE binding of the same name would become an " +
                "instance binding, dropping the values entered on its types");
            return false;
        }

        // The union starts from the categories currently bound, then gains the missing ones.
        var union = _doc.Application.Create.NewCategorySet();
        foreach (var category in bound) union.Insert(category);
        // A rejected sub-insert can leave an empty set equal to the current
        // one. Only accept a union that contains every current category.
        if (bound.Any(category => !union.Contains(category)))
        {
            // A refused widening is added to the refused names, so its requirement is dropped from
            // the evidence count.
            RefuseWiden(parameterName, missing,
                "re-inserting the binding would drop a category it is bound " +
                "to today, and the values entered there");
            return false;
        }
        // Missing categories go through InsertCategory, which skips categories that are absent or
        // refused.
        foreach (var category in missing) InsertCategory(union,
            (Autodesk.Revit.DB.BuiltInCategory)category.Id.Value);
        try
        {
            // The parameter keeps its current group in the replacement binding.
            var replaced = _doc.ParameterBindings.ReInsert(
                definition, _doc.Application.Create.NewInstanceBinding(union),
                definition.GetGroupTypeId());
            if (replaced)
            {
                // Only internal definitions with an id are reported to the caller.
                if (definition is Autodesk.Revit.DB.InternalDefinition
                    internalDefinition &&
                    internalDefinition.Id is { } id)
                    _widened.Add(id.Value);
                _log.Information(
                    "[ifc-psets] widened {Parameter} to also cover {Categories}",
                    parameterName,
                    string.Join(", ", missing.Select(c => c.Name)));
            }
            return replaced;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            // A person's narrower shared parameter keeps its existing
            // category and every value they typed.
            _log.Warning(ex,
                "[ifc-psets] could not widen {Parameter} to cover {Categories}; " +
                "it keeps the narrower binding", parameterName,
                string.Join(", ", missing.Select(c => c.Name)));
            // A failure here does not add the name to the refused names. The requirement stays, so
            // CaptureBoundEvidence finds too few categories and returns null.
            return false;
        }
    }

    /// <summary>
    /// Excludes the name from the evidence, logs at Warning once per document key and name, and
    /// reports a finding on every call when a sink exists.
    /// </summary>
    private void RefuseWiden(string parameterName,
        IReadOnlyList<Autodesk.Revit.DB.Category> missing, string reason)
    {
        _refusedWidens.Add(parameterName);
        var categories = string.Join(", ", missing.Select(c => c.Name));
        bool first;
        // The static set is shared across instances, so access is locked.
        lock (WarnedBindRefusalsGate)
            first = WarnedBindRefusals.Add(
                $"{RevitDocumentKeys.KeyFor(_doc, _log) ?? "no-key"}|widen|{parameterName}");
        _log.Write(first
                ? Serilog.Events.LogEventLevel.Warning
                : Serilog.Events.LogEventLevel.Verbose,
            "[ifc-psets] kept the existing binding of {Parameter}; not " +
            "widened to {Categories}: {Reason}",
            parameterName, categories, reason);
        _findings?.Report(new InapplicableIntent(parameterName,
            "parameter binding",
            "an instance binding that also covers " + categories,
            "the existing binding, kept",
            $"FennoRa did not rebind {parameterName}: {reason}. Its IFC " +
            $"property is not written for {categories} until the binding " +
            "covers them",
            "high"));
    }

    /// <summary>
    /// Model categories that allow bound parameters, minus the known unbindable ones. The list is
    /// rebuilt on every call, including each IfcElement entry in CategoriesFor.
    /// </summary>
    private IReadOnlyList<Autodesk.Revit.DB.BuiltInCategory>
        BindableModelCategories() => _doc.Settings.Categories
        .Cast<Autodesk.Revit.DB.Category>()
        .Where(category => category.CategoryType ==
            Autodesk.Revit.DB.CategoryType.Model &&
            category.AllowsBoundParameters)
        .Select(category =>
            (Autodesk.Revit.DB.BuiltInCategory)category.Id.Value)
        .Except(RevitOwnedCategories.Unbindable).ToArray();

    /// <summary>
    /// The entity-mapped set plus every category the project lists as bindable.
    /// </summary>
    private Autodesk.Revit.DB.CategorySet EveryOwnedCategory(
        IReadOnlyList<string> exportedFrom)
    {
        var categories = CategoriesFor(exportedFrom);
        foreach (var category in RevitOwnedCategories.Bindable)
            InsertCategory(categories, category);
        return categories;
    }

    /// <summary>
    /// Returns a one-category set. It is empty when the category is absent from the document or
    /// Revit refuses it, in which case the pset is skipped.
    /// </summary>
    internal Autodesk.Revit.DB.CategorySet CategoryAlone(
        PsetBindingCategory category)
    {
        var categories = _doc.Application.Create.NewCategorySet();
        InsertCategory(categories, BuiltInCategoryOf(category));
        return categories;
    }

    /// <summary>
    /// The switch has no default arm, so an enum value not listed here throws a
    /// SwitchExpressionException.
    /// </summary>
    private static Autodesk.Revit.DB.BuiltInCategory BuiltInCategoryOf(
        PsetBindingCategory category) => category switch
    {
        PsetBindingCategory.DuctAccessories =>
            Autodesk.Revit.DB.BuiltInCategory.OST_DuctAccessory,
        PsetBindingCategory.FireAlarmDevices =>
            Autodesk.Revit.DB.BuiltInCategory.OST_FireAlarmDevices,
        PsetBindingCategory.DuctSystems =>
            Autodesk.Revit.DB.BuiltInCategory.OST_DuctSystem,
        PsetBindingCategory.PlumbingFixtures =>
            Autodesk.Revit.DB.BuiltInCategory.OST_PlumbingFixtures
    };

    /// <summary>Map IFC entity classes to Revit categories. IfcElement is the
    /// root and takes everything Revit can carry a physical instance on.</summary>
    internal Autodesk.Revit.DB.CategorySet CategoriesFor(
        IReadOnlyList<string> ifcEntities)
    {
        // Names that match no branch add nothing, and repeats are ignored by InsertCategory. An
        // unknown entity therefore yields an empty set.
        var set = _doc.Application.Create.NewCategorySet();
        foreach (var entity in ifcEntities)
        {
            if (entity == "IfcElement")
            {
                // Bind the full user-model universe, not just Generic Models.
                // Binding is passive (no format cost), and an IFC Tag cannot
                // reach a writable parent it has no shared parameter bound to.
                // One universe keeps the digest's host identity intact across
                // every element kind.
                foreach (var category in BindableModelCategories())
                    InsertCategory(set, category);
                continue;
            }
            // IfcDoor matches both this if and the next one, getting Doors and Curtain Wall
            // Panels. The second if ends its else-if chain, so IfcDoor never reaches the switch
            // below.
            if (entity == "IfcDoor")
                InsertCategory(set,
                    Autodesk.Revit.DB.BuiltInCategory.OST_Doors);
            // Curtain-wall panels can export as IfcDoor; a leaf pset must not
            // dead-letter when a door-leaf family hosts there.
            if (entity == "IfcDoor")
                InsertCategory(set,
                    Autodesk.Revit.DB.BuiltInCategory.OST_CurtainWallPanels);
            else if (entity == "IfcSlab")
            {
                InsertCategory(set,
                    Autodesk.Revit.DB.BuiltInCategory.OST_Floors);
                // Foundation slabs live in the structural foundation category.
                InsertCategory(set,
                    Autodesk.Revit.DB.BuiltInCategory.OST_StructuralFoundation);
            }
            else if (entity == "IfcColumn")
            {
                // Column and StructuralColumn are separate Revit
                // categories; binding only one dead-lettered a Digest
                // written against a StructuralColumn family.
                InsertCategory(set,
                    Autodesk.Revit.DB.BuiltInCategory.OST_StructuralColumns);
                InsertCategory(set,
                    Autodesk.Revit.DB.BuiltInCategory.OST_Columns);
            }
            else if (entity == "IfcCovering")
            {
                // Coverings are carried by generic models, walls and floors.
                InsertCategory(set,
                    Autodesk.Revit.DB.BuiltInCategory.OST_GenericModel);
                InsertCategory(set,
                    Autodesk.Revit.DB.BuiltInCategory.OST_Walls);
                InsertCategory(set,
                    Autodesk.Revit.DB.BuiltInCategory.OST_Floors);
            }
            else if (entity == "IfcStairFlight")
            {
                // Stair runs export as IfcStairFlight; the whole stair binds
                // alongside them.
                InsertCategory(set,
                    Autodesk.Revit.DB.BuiltInCategory.OST_Stairs);
                InsertCategory(set,
                    Autodesk.Revit.DB.BuiltInCategory.OST_StairsRuns);
            }
            else if (entity is "IfcSystem" or "IfcDistributionSystem")
            {
                // Systems bind to the duct and piping system categories.
                InsertCategory(set,
                    Autodesk.Revit.DB.BuiltInCategory.OST_DuctSystem);
                InsertCategory(set,
                    Autodesk.Revit.DB.BuiltInCategory.OST_PipingSystem);
            }
            else if (entity is "IfcFurnishingElement" or "IfcFurniture")
            {
                // Revit IFC export maps Casework to IfcFurniture, not
                // IfcFurnishingElement or a distribution element.
                InsertCategory(set,
                    Autodesk.Revit.DB.BuiltInCategory.OST_Furniture);
                InsertCategory(set,
                    Autodesk.Revit.DB.BuiltInCategory.OST_Casework);
            }
            else if ((entity switch
            {
                "IfcSpace" => Autodesk.Revit.DB.BuiltInCategory.OST_Rooms,
                "IfcGeographicElement" =>
                    (Autodesk.Revit.DB.BuiltInCategory)(-2001079),
                "IfcBuilding" =>
                    Autodesk.Revit.DB.BuiltInCategory.OST_ProjectInformation,
                "IfcProject" =>
                    Autodesk.Revit.DB.BuiltInCategory.OST_ProjectInformation,
                "IfcWall" => Autodesk.Revit.DB.BuiltInCategory.OST_Walls,
                "IfcWallStandardCase" =>
                    Autodesk.Revit.DB.BuiltInCategory.OST_Walls,
                "IfcWindow" => Autodesk.Revit.DB.BuiltInCategory.OST_Windows,
                "IfcRailing" =>
                    Autodesk.Revit.DB.BuiltInCategory.OST_StairsRailing,
                "IfcRamp" or "IfcRampFlight" =>
                    Autodesk.Revit.DB.BuiltInCategory.OST_Ramps,
                "IfcStair" => Autodesk.Revit.DB.BuiltInCategory.OST_Stairs,
                "IfcBuildingElementProxy" =>
                    Autodesk.Revit.DB.BuiltInCategory.OST_GenericModel,
                "IfcElementAssembly" =>
                    Autodesk.Revit.DB.BuiltInCategory.OST_GenericModel,
                "IfcBeam" =>
                    Autodesk.Revit.DB.BuiltInCategory.OST_StructuralFraming,
                "IfcMember" =>
                    Autodesk.Revit.DB.BuiltInCategory.OST_StructuralFraming,
                "IfcRoof" => Autodesk.Revit.DB.BuiltInCategory.OST_Roofs,
                "IfcCeiling" => Autodesk.Revit.DB.BuiltInCategory.OST_Ceilings,
                "IfcBuildingStorey" =>
                    Autodesk.Revit.DB.BuiltInCategory.OST_Levels,
                "IfcSanitaryTerminal" or "IfcFlowTerminal" or
                    "IfcWasteTerminal" =>
                    Autodesk.Revit.DB.BuiltInCategory.OST_PlumbingFixtures,
                "IfcLightFixture" =>
                    Autodesk.Revit.DB.BuiltInCategory.OST_LightingFixtures,
                "IfcAirTerminal" =>
                    Autodesk.Revit.DB.BuiltInCategory.OST_DuctTerminal,
                "IfcDamper" or "IfcFlowController" =>
                    Autodesk.Revit.DB.BuiltInCategory.OST_DuctAccessory,
                "IfcAlarm" or "IfcSensor" or "IfcDistributionControlElement" =>
                    Autodesk.Revit.DB.BuiltInCategory.OST_FireAlarmDevices,
                "IfcSystemFurnitureElement" =>
                    Autodesk.Revit.DB.BuiltInCategory.OST_FurnitureSystems,
                "IfcFooting" =>
                    Autodesk.Revit.DB.BuiltInCategory.OST_StructuralFoundation,
                _ => (Autodesk.Revit.DB.BuiltInCategory?)null
            }) is { } bic) InsertCategory(set, bic);
        }
        // The set may be empty; BindParameters then skips the pset.
        return set;
    }

    /// <summary>
    /// Adds a category to the set and handles three outcomes: absent from the document, already
    /// present, or refused by Revit.
    /// </summary>
    private void InsertCategory(Autodesk.Revit.DB.CategorySet set,
        Autodesk.Revit.DB.BuiltInCategory bic)
    {
        // GetCategory returns null when the document has no such category.
        var category = Autodesk.Revit.DB.Category.GetCategory(_doc, bic);
        if (category is null)
        {
            _log.Verbose(
                "[ifc-psets] {Category} is absent from this document; " +
                "nothing to bind", bic);
            return;
        }
        // Checking membership first keeps a duplicate insert from being taken for a refusal.
        if (set.Contains(category))
            return;
        if (!set.Insert(category))
        {
            // Revit refuses system and internal categories.
            // A shared parameter bound to such a category dead-letters every
            // write scoped to it.
            var warnKey = $"{RevitDocumentKeys.KeyFor(_doc, _log) ?? "no-key"}|{bic}";
            bool first;
            lock (WarnedBindRefusalsGate) first = WarnedBindRefusals.Add(warnKey);
            if (first)
                _log.Warning(
                    "[ifc-psets] Revit REFUSED to bind shared parameters to " +
                    "{Category} — every pset property scoped to it will " +
                    "silently no-op on write (warned once per document; " +
                    "repeats at Verbose)",
                    bic);
            else
                _log.Verbose("[ifc-psets] {Category} bind refusal (already warned)", bic);
        }
    }

    /// <summary>
    /// Maps pset data-type strings to Revit specs. Any unlisted string, "Text" included, falls back
    /// to text; for example, "Real" becomes Number.
    /// </summary>
    private static Autodesk.Revit.DB.ForgeTypeId SpecFor(string dataType) =>
        dataType switch
        {
            "Length" => Autodesk.Revit.DB.SpecTypeId.Length,
            "Area" => Autodesk.Revit.DB.SpecTypeId.Area,
            "Real" => Autodesk.Revit.DB.SpecTypeId.Number,
            "Integer" => Autodesk.Revit.DB.SpecTypeId.Int.Integer,
            "Boolean" => Autodesk.Revit.DB.SpecTypeId.Boolean.YesNo,
            _ => Autodesk.Revit.DB.SpecTypeId.String.Text
        };

    /// <summary>A fixed Guid per parameter name, so re-running the binding
    /// doesn't orphan values written under an earlier binding.</summary>
    internal static Guid DeterministicGuid(string parameterName) =>
        new(System.Security.Cryptography.MD5.HashData(
            System.Text.Encoding.UTF8.GetBytes("FennoRa:ifc-pset:" + parameterName)));
}
