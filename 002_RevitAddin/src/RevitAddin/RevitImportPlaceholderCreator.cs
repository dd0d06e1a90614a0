/*
 * Creates and revises DirectShape placeholders for imported objects in the active Revit document,
 * and reads their retained state back. Create and Update follow the same steps: bind the IFC pset
 * parameters, open a write-guarded transaction, and build a fresh DirectShapeType from either a
 * box or a traced mesh. They then place or reshape the instance using the command's frame, stamp
 * it, and report findings after commit. The stamp keeps the whole command as JSON in
 * ApplicationDataId, together with the type's UniqueId, so the reader can detect edited geometry
 * and Update can compare the live frame with what was last written. SetActiveDocument must be
 * called first; without it Create defers and Update refuses.
 */
using Autodesk.Revit.DB;
using Serilog;
using System.Runtime.InteropServices;
using System.Text.Json;
using RevitAddin.Core;

namespace RevitAddin;

public sealed class RevitImportPlaceholderCreator
{
    private readonly ILogger _log;
    /// <summary>
    /// Optional; every report is skipped when it is null.
    /// </summary>
    private readonly IInapplicableIntentSink? _findings;
    /// <summary>
    /// Replaced by SetActiveDocument; Create and Update copy it into a local once, so each call
    /// uses one document throughout.
    /// </summary>
    private Document? _document;
    public RevitImportPlaceholderCreator(
        ILogger log,
        IInapplicableIntentSink? findings = null)
    {
        _log=log;
        _findings=findings;
    }

    public void SetActiveDocument(Document document)=>_document=document;

    public CreateResult Create(CreateImportPlaceholderCommand command)
    {
        var document=_document;
        // With no document, nothing is written or reported.
        if(document is null)return CreateResult.Deferred;
        // Parameters are bound before the transaction starts because Stamp writes shared
        // parameters inside it and throws if any cannot be set.
        RevitIfcPsetParameters.EnsureBoundBeforeWriting(document,_log,_findings);
        using var transaction=RevitDocumentWriteGuard.NewTransaction(document,
            FennoRaTransactionName.For(TransactionOp.Create,"Import placeholder",command.SourceName));
        transaction.Start();
        ConfigureFailures(transaction);
        // Each call creates a new, uniquely named type, even for an identical command.
        var (type,typeName,issues)=CreateDefinition(document,command);
        var shape=DirectShape.CreateElementInstance(
            document,
            type.Id,
            new ElementId(BuiltInCategory.OST_GenericModel),
            typeName,
            TransformFor(command));
        // If Stamp throws, the using disposes the started, uncommitted transaction, which rolls
        // back the new type and shape.
        Stamp(shape,command,issues);
        // Findings are reported only after a successful commit, so a rolled-back placeholder
        // produces no clean report.
        if(transaction.Commit()!=TransactionStatus.Committed)return CreateResult.Failed;
        _findings?.ReportClean(command.SourceName,"import_placeholder");
        ReportMeshIssues(command,issues);
        // The returned numeric id is the value Update later takes as elementId.
        return CreateResult.Ok(shape.Id.Value);
    }

    public UpdateOutcome Update(
        long elementId,
        CreateImportPlaceholderCommand command,
        UpdateContext context)
    {
        var document=_document;
        if(document is null)return UpdateOutcome.Refused;
        // Only a DirectShape carrying the placeholder ApplicationId is revised; a missing element
        // or any other element is refused.
        if(document.GetElement(new ElementId(elementId)) is not DirectShape shape
            || shape.ApplicationId!="FennoRa_ImportPlaceholder")
        {
            return UpdateOutcome.Refused;
        }
        // ReadState throws when the shape's type no longer matches the stamped type UniqueId, so
        // edited geometry stops the update here.
        var state=RevitImportPlaceholderReader.ReadState(shape);
        var current=RevitImportPlaceholderReader.ReadFrame(shape);
        // If the live frame and stored command already match the incoming command, nothing is
        // written, but findings are reissued from the stored issues.
        if(ImportPlaceholderGeometry.AlreadyMatches(
            current,
            state.Command,
            command))
        {
            _findings?.ReportClean(command.SourceName, "import_placeholder");
            ReportMeshIssues(command,state.GeometryIssues);
            return UpdateOutcome.NoChange;
        }
        // Except when recovering, overwriting needs CanOverwrite to accept the live frame against
        // the last written command, falling back to the stored one; otherwise the human placement
        // is kept and reported as a high-severity finding.
        if(context.Intent!=WriteIntent.RecoverCurrent
            && !ImportPlaceholderGeometry.CanOverwrite(
        current,context.LastWritten as CreateImportPlaceholderCommand??state.Command,command))
    {
            _findings?.Report(new InapplicableIntent(
                command.SourceName,
                "import_placeholder","authored placeholder placement","human placement in Revit",
                "Preserved the human's moved or rotated placeholder. Reconcile Revit edits before applying this design change.",
                "high",null,null,null));
            return UpdateOutcome.Refused;
        }
        RevitIfcPsetParameters.EnsureBoundBeforeWriting(document,_log,_findings);
        using var transaction=RevitDocumentWriteGuard.NewTransaction(document,
            FennoRaTransactionName.For(TransactionOp.Update,"Import placeholder",
                command.SourceName));
        transaction.Start();
        ConfigureFailures(transaction);
        // Geometry is replaced through a new type rather than edited in place; the previous type
        // is not deleted here.
        var (type,typeName,issues)=CreateDefinition(document,command);
        // The geometry instance refers to the definition name that CreateDefinition just added to
        // the DirectShapeLibrary.
        shape.SetShape(DirectShape.CreateGeometryInstance(document,typeName,TransformFor(command)));
        // The type is switched before Stamp because Stamp records this type's UniqueId, which
        // ReadState later compares.
        shape.SetTypeId(type.Id);
        Stamp(shape,command,issues);
        // A failed commit is reported to the caller as Refused, the same as any other refusal.
        if(transaction.Commit()!=TransactionStatus.Committed)return UpdateOutcome.Refused;
        _findings?.ReportClean(command.SourceName,"import_placeholder");
        ReportMeshIssues(command,issues);
        return UpdateOutcome.Updated;
    }

    /// <summary>
    /// Runs right after Start in both Create and Update, so failures raised at commit go through
    /// the preprocessor and are cleared after a rollback.
    /// </summary>
    private static void ConfigureFailures(Transaction transaction)
    {
        var options=transaction.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures(null));
        options.SetClearAfterRollback(true);
        transaction.SetFailureHandlingOptions(options);
    }

    /// <summary>
    /// Null or empty issues clear the mesh finding; any text becomes a high-severity finding with
    /// review advice appended.
    /// </summary>
    private void ReportMeshIssues(CreateImportPlaceholderCommand command,string? issues)
    {
        if(string.IsNullOrEmpty(issues)){_findings?.ReportClean(command.SourceName,"import_placeholder_mesh"); return;}
        _findings?.Report(new InapplicableIntent(command.SourceName,
            "import_placeholder_mesh",
            "complete traced mesh","partial or repaired native mesh",
            issues+" Review the source trace and native geometry before relying on this placeholder.",
            "high",null,null,null));
    }

    /// <summary>
    /// Returns the new type, its library definition name and the mesh issues; a box has no issues,
    /// so they are empty rather than null.
    /// </summary>
    private static (DirectShapeType Type,string DefinitionName,string? GeometryIssues) CreateDefinition(Document document,CreateImportPlaceholderCommand command)
    {
        var material=BodyMaterial(document,command.Material);
        IList<GeometryObject> geometry;
        string issues;
        if(command.Mesh is null)
        {
            geometry=BoxGeometry(command,material);
            issues=string.Empty;
        }
        else
        {
            (geometry,issues)=RevitImportMeshGeometry.Build(
                document,command.Mesh,material);
        }
        // A fresh GUID keeps each definition name unique, so AddDefinitionType never receives a
        // repeated name.
        var name=$"Lanlafen AI import placeholder {Guid.NewGuid():N}";
        var type=DirectShapeType.Create(document,name,new ElementId(BuiltInCategory.OST_GenericModel));
        type.SetShape(geometry);
        DirectShapeLibrary.GetDirectShapeLibrary(document).AddDefinitionType(name,type.Id);
        return (type,name,issues);
    }

    private static ElementId BodyMaterial(Document document,ImportPlaceholderMaterial? material)
    {
        // With no requested material, InvalidElementId leaves the solid on the default material.
        if(material is null)return ElementId.InvalidElementId;
        var materials=new FilteredElementCollector(document).OfClass(typeof(Material)).Cast<Material>().ToArray();
        // Choose sees only the names of existing materials. If it picks one, First finds it by
        // exact name and throws when none matches; otherwise the requested material is resolved or
        // created.
        var choice=material.Choose(materials.Select(candidate=>candidate.Name));
        var create=choice.Create;
        if(create is null)
            return materials.First(candidate=>candidate.Name==choice.Name).Id;
        return RevitMaterialResolver.ResolveOrCreate(document,create.Name,create.Appearance);
    }

    private static IList<GeometryObject> BoxGeometry(CreateImportPlaceholderCommand command,ElementId material)
    {
        // Sizes arrive in meters and Revit lengths are feet, so 2 m becomes about 6.56 ft. The box
        // spans from the local origin along +X and +Y.
        var width=RevitLengthUnits.ToFeet(command.WidthMeters);
        var depth=RevitLengthUnits.ToFeet(command.DepthMeters);
        var profile=CurveLoop.Create(new Curve[]
        {
            Line.CreateBound(XYZ.Zero,new XYZ(width,0,0)),
            Line.CreateBound(new XYZ(width,0,0),new XYZ(width,depth,0)),
            Line.CreateBound(new XYZ(width,depth,0),new XYZ(0,depth,0)),
            Line.CreateBound(new XYZ(0,depth,0),XYZ.Zero)
        });
        // A single solid is extruded up local Z by the height, with the chosen material and no
        // graphics style.
        GeometryObject solid=GeometryCreationUtilities.CreateExtrusionGeometry(
            new List<CurveLoop>{profile},XYZ.BasisZ,RevitLengthUnits.ToFeet(command.HeightMeters),
            new SolidOptions(material,ElementId.InvalidElementId));
        return new List<GeometryObject>{solid};
    }

    private static Transform TransformFor(CreateImportPlaceholderCommand command)
    {
        // Copies the command frame's origin and three basis vectors unchanged. Stamp uses the same
        // Frame for the Payload, so the payload and the placement agree.
        var frame=ImportPlaceholderGeometry.Frame(command);
        var transform=Transform.Identity;
        transform.Origin=new XYZ(frame.OriginFeet.X,frame.OriginFeet.Y,frame.OriginFeet.Z);
        transform.BasisX=new XYZ(frame.BasisX.X,frame.BasisX.Y,frame.BasisX.Z);
        transform.BasisY=new XYZ(frame.BasisY.X,frame.BasisY.Y,frame.BasisY.Z);
        transform.BasisZ=new XYZ(frame.BasisZ.X,frame.BasisZ.Y,frame.BasisZ.Z);
        return transform;
    }

    private static void Stamp(DirectShape shape,CreateImportPlaceholderCommand command,string? issues)
    {
        // Update, Read and RefreshExportGeometry select placeholders by this ApplicationId.
        shape.ApplicationId="FennoRa_ImportPlaceholder";
        // The command, its level name and the current type's UniqueId are serialized; ReadState
        // deserializes them and compares the UniqueId.
        shape.ApplicationDataId=JsonSerializer.Serialize(new ImportPlaceholderState(
            command,
            command.LevelName.Name.Value,
            shape.Document.GetElement(shape.GetTypeId()).UniqueId,
            issues));
        using var authored=JsonDocument.Parse(command.PropertiesJson);
        // GetProperty throws if PropertiesJson has no FennoRa_ImportPlaceholder object.
        // Properties absent from it are stamped as empty text.
        var marker=authored.RootElement.GetProperty("FennoRa_ImportPlaceholder");
        // Single throws unless exactly one pset has this name. Boolean properties are set true,
        // Payload gets the encoded export payload, and the rest copy authored values as text.
        foreach(var property in IfcUserDefinedPsets.Definitions.Single(pset=>pset.Name=="FennoRa_ImportPlaceholder").Properties)
        {
            var stamped=property.DataType=="Boolean"
                ? SharedParameterStamping.SetBool(shape,property.RevitParameter,true)
                : SharedParameterStamping.SetString(
                    shape,property.RevitParameter,
                    property.IfcName=="Payload"
                        ? JsonParameterText.Encode(ImportPlaceholderContract.ExportPayload(
                            command,ImportPlaceholderGeometry.Frame(command)))
                        : PropertyText(marker,property.IfcName));
            // A failed write throws inside the open transaction, so the caller's using rolls the
            // whole change back.
            if(!stamped)throw new InvalidOperationException("Could not preserve import placeholder evidence: "+property.RevitParameter+".");
        }
    }

    /// <summary>
    /// A string value yields its raw text; numbers, objects and arrays yield their JSON text.
    /// </summary>
    private static string PropertyText(JsonElement marker,string property)=>
        marker.TryGetProperty(property,out var value)?value.ToString():string.Empty;

    /// <summary>
    /// The names of all Revit parameters that Stamp writes, built once with ordinal comparison.
    /// </summary>
    internal static IReadOnlySet<string> EvidenceParameters { get; } =
        IfcUserDefinedPsets.Definitions
            .Single(pset=>pset.Name=="FennoRa_ImportPlaceholder")
            .Properties
            .Select(property=>property.RevitParameter)
            .ToHashSet(StringComparer.Ordinal);
}

// Persisted on every created or revised placeholder so the exporter can recreate
// the complete import contract.
// Issues are human review text only. Every structured import field remains in Command.
internal sealed record ImportPlaceholderState(
    CreateImportPlaceholderCommand Command,
    string LevelName,
    string GeometryTypeUniqueId,
    string GeometryIssues=""
);

/// <summary>
/// Recovers retained state, the live frame and the placement from DirectShapes stamped by the
/// creator.
/// </summary>
internal static class RevitImportPlaceholderReader
{
    /// <summary>
    /// Rewrites each placeholder's Payload from its live frame, so moves made in Revit reach
    /// export. It modifies elements, so it needs an open transaction, and ReadState throws on the
    /// first placeholder with edited geometry.
    /// </summary>
    internal static void RefreshExportGeometry(Document document)
    {
        foreach(var shape in new FilteredElementCollector(document)
            .OfClass(typeof(DirectShape)).Cast<DirectShape>()
            .Where(shape=>shape.ApplicationId=="FennoRa_ImportPlaceholder"))
        {
            var state=RevitImportPlaceholderReader.ReadState(shape);
            // Only commands that carry an IFC type set an export class.
            if(state.Command.IfcType is {} ifcClass)
                RevitFamilyIfcExportClass.Carry(shape,ifcClass);
            var payload=JsonParameterText.Encode(ImportPlaceholderContract.ExportPayload(
                state.Command,RevitImportPlaceholderReader.ReadFrame(shape)));
            if(!SharedParameterStamping.SetString(shape,"FennoRa_ImportPlaceholder_Payload",payload))
                throw new InvalidOperationException(
                    $"Could not export live import placeholder geometry for {shape.Id}.");
        }
    }

    public static void Read(DirectShape shape,string key,List<ChangedField> fields)
    {
        if(shape.ApplicationId!="FennoRa_ImportPlaceholder")return;
        var state=ReadState(shape);
        var command=state.Command;
        // The level is matched by exact name; if it is renamed or removed, the stored elevation is
        // kept.
        var level=new FilteredElementCollector(shape.Document).OfClass(typeof(Level)).Cast<Level>()
            .FirstOrDefault(candidate=>candidate.Name==state.LevelName);
        if(level is not null)
        {
            // The level's current project elevation, converted to meters, replaces the stored one,
            // so the placement is read against today's level height.
            command=command with{LevelElevationMeters=RevitLengthUnits.ToMeters(RevitLevelElevation.ProjectFeet(level))};
        }
        // Location and rotation are always emitted, and a mesh only when the placement has one,
        // each tagged with key and element id.
        var placement=ImportPlaceholderGeometry.ReadPlacement(ReadFrame(shape),command);
        fields.Add(new ChangedField(key,"location",new{X=placement.Location.X,Y=placement.Location.Y,Z=placement.Location.Z},shape.Id.Value));
        fields.Add(new ChangedField(key,"rotation",new{X=placement.Rotation.X,Y=placement.Rotation.Y,Z=placement.Rotation.Z},shape.Id.Value));
        if(placement.Mesh is {} mesh)
            fields.Add(new ChangedField(key,"mesh",
                mesh.ToDslMesh(),shape.Id.Value));
    }

    internal static ImportPlaceholderState ReadState(DirectShape shape)
    {
        // A stored JSON null throws here; malformed JSON throws from the deserializer itself.
        var state=JsonSerializer.Deserialize<ImportPlaceholderState>(shape.ApplicationDataId)
            ?? throw new InvalidOperationException(
                $"Import placeholder {shape.Id} has no retained source state.");
        // A differing type UniqueId means the geometry type was swapped since the last stamp; a
        // missing type also differs.
        if(shape.Document.GetElement(shape.GetTypeId())?.UniqueId!=state.GeometryTypeUniqueId)
        {
            throw new InvalidOperationException(
                $"Import placeholder {shape.Id} has edited geometry; reconcile it before applying the design.");
        }
        // Rebuilds the level reference from the stored plain name and the command's level uid,
        // using empty text when the uid is absent.
        var level=new LevelRef(RevitName.FromDsl(state.LevelName),state.Command.LevelName.Uid??string.Empty);
        return state with{Command=state.Command with{LevelName=level}};
    }

    internal static ImportPlaceholderFrame ReadFrame(DirectShape shape)
    {
        // Single throws unless the shape's geometry holds exactly one GeometryInstance.
        var transform=shape.get_Geometry(new Options()).OfType<GeometryInstance>().Single().Transform;
        return new ImportPlaceholderFrame(
            new PointXYZ(transform.Origin.X,transform.Origin.Y,transform.Origin.Z),
            Vector(transform.BasisX),Vector(transform.BasisY),Vector(transform.BasisZ));
    }

    private static Vec3 Vector(XYZ value)=>new(value.X,value.Y,value.Z);
}
