/*
 * Builds generic-model DirectShapes from imported-mesh commands and later rewrites them, recording
 * a JSON state on each shape so later updates can tell human edits from design changes.
 * SetActiveDocument must be called first; until then Create returns Deferred and Update returns
 * Skipped. Create validates the command, builds a new shape definition from the mesh, places an
 * instance with the command's frame, stamps the IFC class, regenerates and records state before
 * commit. Update compares the live shape, its recorded state and the incoming command to choose
 * between already written, a metadata-only rewrite, a full geometry rewrite, or refusing to
 * overwrite an edit.
 */
using Autodesk.Revit.DB;
using RevitAddin.Core;
using System.Text.Json;
using static RevitAddin.Core.ImportPlaceholderGeometry;

namespace RevitAddin;

/// <summary>Exact foreign-CAD triangulations as generic DirectShape meshes, not Pipe/Duct placeholders.</summary>
internal sealed class RevitImportedMeshCreator
{
    private readonly Serilog.ILogger _log;
    /// <summary>
    /// Null until SetActiveDocument is called.
    /// </summary>
    private Document? _document;

    internal RevitImportedMeshCreator(Serilog.ILogger? log = null) => _log = log ?? Serilog.Log.Logger;

    internal void SetActiveDocument(Document document) => _document = document;

    internal CreateResult Create(CreateImportedMeshCommand command)
    {
        if (_document is not { } document) return CreateResult.Deferred;
        // Validation throws before any transaction is opened.
        Validate(command);
        using Transaction transaction = Begin(document, TransactionOp.CreateImportedMesh, command.SourceName);
        var (definition, definitionName) = Definition(document, command.Mesh);
        DirectShape shape = DirectShape.CreateElementInstance(
            document,
            definition.Id,
            new ElementId(BuiltInCategory.OST_GenericModel),
            definitionName,
            TransformFor(command.Frame));
        RevitIfcExportClass.Stamp(shape, command.IfcType);
        // Regeneration comes before Retain so the live body fingerprint and frame it records match
        // the new geometry.
        document.Regenerate();
        Retain(shape, command);
        // A failed commit returns Failed, so the element id is reported only for committed shapes.
        return transaction.Commit() == TransactionStatus.Committed
            ? CreateResult.Ok(shape.Id.Value)
            : CreateResult.Failed;
    }

    internal UpdateOutcome Update(long elementId, CreateImportedMeshCommand command, UpdateContext context)
    {
        if (_document is not { } document) return UpdateOutcome.Skipped;
        Validate(command);
        // Elements that are not imported-mesh DirectShapes are never overwritten; they report
        // Conflict.
        if (document.GetElement(new ElementId(elementId)) is not DirectShape shape ||
            !RevitImportedMeshReader.IsImported(shape))
            return UpdateOutcome.Conflict;

        ImportedMeshState state = RevitImportedMeshReader.State(shape);
        if (state.SourceName != command.SourceName) return UpdateOutcome.Conflict;
        ImportedMeshLive live = RevitImportedMeshReader.Live(shape);
        // The body is unchanged when its live fingerprint still equals the native fingerprint
        // recorded at the last write.
        bool shapeUnchanged = live.BodyFingerprint == state.NativeMeshFingerprint;
        bool sourceUnchanged = ImportedMeshContract.Fingerprint(command.Mesh) == state.SourceMeshFingerprint;
        // The last written command is used only if it was an imported-mesh command; otherwise the
        // cast yields null.
        ImportPlaceholderMesh sourceMesh = RevitImportedMeshReader.SourceMeshInNativeFrame(state, live, context.LastWritten as CreateImportedMeshCommand);
        ImportPlaceholderPlacement sourcePlacement = ReadPlacement(live.Frame, command.LevelElevationMeters, sourceMesh);
        bool placementUnchanged = ImportPlaceholderGeometry.SameFrame(
            Frame(sourcePlacement.Location, sourcePlacement.Rotation, command.LevelElevationMeters), command.Frame);
        bool sameClass = live.IfcType == command.IfcType;
        // When geometry, placement, class and properties all match, the level data and the live
        // frame are also checked before reporting nothing to do.
        if (shapeUnchanged && sourceUnchanged &&
            placementUnchanged && sameClass && state.PropertiesJson == command.PropertiesJson)
        {
            bool levelUnchanged = state.LevelName == command.LevelName.Name.Value &&
                state.LevelUid == (command.LevelName.Uid ?? string.Empty) &&
                state.LevelElevationMeters == command.LevelElevationMeters &&
                live.IfcType == state.IfcType &&
                ImportPlaceholderGeometry.SameFrame(live.Frame, state.WrittenFrame);
            if (levelUnchanged) return UpdateOutcome.AlreadyWritten;
        }
        // Despite its name, this is true when both frames are mirrored or both are not.
        bool frameReflection = ImportPlaceholderGeometry.IsReflected(live.Frame) == ImportPlaceholderGeometry.IsReflected(state.WrittenFrame);
        // Because && binds tighter than ||, this holds either when body, source and handedness are
        // all unchanged, or when the mesh read back from the live placement matches the command's
        // mesh.
        bool shapeChangedByEdit = shapeUnchanged && sourceUnchanged && frameReflection
            || sourcePlacement.Mesh.SameGeometry(command.Mesh);
        // Only metadata needs rewriting here; the existing geometry is kept.
        bool metadataChangedByEdit = sameClass && placementUnchanged && shapeChangedByEdit;
        // Body, class and frame are still as last written, so a full geometry rewrite replaces
        // nothing a human changed.
        bool placementChangedByEdit = shapeUnchanged &&
            live.IfcType == state.IfcType &&
            ImportPlaceholderGeometry.SameFrame(live.Frame, state.WrittenFrame);
        // Any other combination means a human edit, which is overwritten only when the intent is
        // RecoverCurrent.
        if (!metadataChangedByEdit && !placementChangedByEdit && context.Intent != WriteIntent.RecoverCurrent)
            throw new InvalidOperationException("Preserved human imported-mesh body, class or placement edit; reconcile before design overwrite.");

        Transaction tx = Begin(document, TransactionOp.UpdateImportedMesh, command.SourceName);
        try
        {
            // A full rewrite builds a new definition, replaces the instance geometry and type,
            // restamps the IFC class and regenerates before state is recorded.
            if (!metadataChangedByEdit)
            {
                var (definition, definitionName) = Definition(document, command.Mesh);
                shape.SetShape(DirectShape.CreateGeometryInstance(document, definitionName, TransformFor(command.Frame)));
                shape.SetTypeId(definition.Id);
                RevitIfcExportClass.Stamp(shape, command.IfcType);
                document.Regenerate();
            }
            // The state record is refreshed on every path that reaches a transaction, including
            // metadata-only rewrites.
            Retain(shape, command);
            return tx.Commit() == TransactionStatus.Committed
                ? UpdateOutcome.Applied
                : UpdateOutcome.Conflict;
        }
        finally { tx?.Dispose(); }
    }

    private static void Validate(CreateImportedMeshCommand command)
    {
        // A command needs a recognized IFC class and must have no rejected faces; otherwise it
        // throws.
        if (!ImportedMeshContract.IsIfcClass(command.IfcType) || !command.Mesh.RejectedFaces.IsEmpty)
            throw new InvalidOperationException("Imported mesh requires an explicit IFC class and all source triangles.");
    }

    private static Transaction Begin(Document document, TransactionOp operation, string name)
    {
        var tx = RevitDocumentWriteGuard.NewTransaction(
            document, FennoRaTransactionName.For(operation, "Imported mesh", name));
        tx.Start();
        var options = tx.GetFailureHandlingOptions();
        // Apply failures go through the suppressing preprocessor, and failures are cleared after a
        // rollback.
        options.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures());
        options.SetClearAfterRollback(true);
        tx.SetFailureHandlingOptions(options);
        return tx;
    }

    private static (DirectShapeType Definition, string Name) Definition(Document document, ImportPlaceholderMesh mesh)
    {
        var (geometry, error) = RevitImportMeshGeometry.Build(document, mesh);
        // A non-empty error string from the geometry build aborts with that message.
        if (error.Length > 0) throw new InvalidOperationException("Imported source mesh was altered: " + error);
        // A fresh GUID in the name keeps each definition's library entry distinct across repeated
        // creates and updates.
        string name = $"Lanlafen AI imported mesh {Guid.NewGuid():N}";
        var definition = DirectShapeType.Create(document, name, new ElementId(BuiltInCategory.OST_GenericModel));
        definition.SetShape(geometry);
        // The definition is registered in the document's DirectShape library under its name, which
        // the instance and geometry calls use.
        DirectShapeLibrary.GetDirectShapeLibrary(document).AddDefinitionType(name, definition.Id);
        return (definition, name);
    }

    private static void Retain(DirectShape shape, CreateImportedMeshCommand command)
    {
        ImportedMeshLive live = RevitImportedMeshReader.Live(shape);
        Level? level = RevitCreatorSupport.ResolveNearestLevel(
            shape.Document,
            command.LevelElevationMeters,
            command.LevelName);
        shape.ApplicationId = "FennoRa_ImportedMesh";
        shape.ApplicationDataId = JsonSerializer.Serialize(new ImportedMeshState(
            1,
            shape.UniqueId,
            command.SourceName,
            live.IfcType,
            ImportedMeshContract.Fingerprint(command.Mesh),
            live.BodyFingerprint,
            live.Frame,
            level?.UniqueId,
            level is null ? command.LevelElevationMeters : RevitLengthUnits.ToMeters(RevitLevelElevation.ProjectFeet(level)),
            command.LevelElevationMeters,
            command.LevelName.Name.Value,
            command.LevelName.Uid ?? string.Empty,
            command.PropertiesJson));
    }

    /// <summary>
    /// Origin and axes are copied as given, in feet, with no normalization.
    /// </summary>
    private static Transform TransformFor(ImportPlaceholderFrame frame)
    {
        Transform transform = Transform.Identity;
        transform.Origin = new XYZ(frame.OriginFeet.X, frame.OriginFeet.Y, frame.OriginFeet.Z);
        transform.BasisX = new XYZ(frame.BasisX.X, frame.BasisX.Y, frame.BasisX.Z);
        transform.BasisY = new XYZ(frame.BasisY.X, frame.BasisY.Y, frame.BasisY.Z);
        transform.BasisZ = new XYZ(frame.BasisZ.X, frame.BasisZ.Y, frame.BasisZ.Z);
        return transform;
    }
}

/// <summary>
/// Version 1 state serialized into ApplicationDataId: the fingerprints and written frame decide
/// whether Update may overwrite, and the level fields decide whether anything is left to write.
/// </summary>
internal sealed record ImportedMeshState(
    int Version,
    string InstanceUniqueId,
    string SourceName,
    string IfcType,
    string SourceMeshFingerprint,
    string NativeMeshFingerprint,
    ImportPlaceholderFrame WrittenFrame,
    string? LevelUniqueId,
    double NativeLevelElevationMeters,
    double LevelElevationMeters,
    string LevelName,
    string LevelUid,
    string PropertiesJson);
