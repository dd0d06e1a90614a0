/*
 * Sends native drawing requests the way the pane does, against a local service, and checks what
 * each one leaves in the document. Request asks the service for a permit, runs the provisioner on
 * it with an idle activity, and records the result with the service. AcceptedProject writes a
 * project binding and an accepted checkpoint built from Publication, so every request names the
 * design the document holds. Plans, sheets and viewports are covered, including reuse on a
 * repeated request and refusal for an unknown level.
 */
using Autodesk.Revit.DB;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using RevitAddin.Tests.Payload;
using Serilog;
using Xunit;

namespace RevitAddin.Tests.Ifc;

/// <summary>
/// Native drawing requests as the pane sends them: a permit from the service, the drawing made in
/// the document whose accepted design the request names, the outcome recorded with the service.
/// </summary>
public sealed class DrawingRequestTests : IDisposable
{
    /// <summary>
    /// Shared by every request and by AcceptedProject; its project, branch, base hash, operation id
    /// and content revision 3 are copied into the checkpoint snapshot.
    /// </summary>
    private static readonly NativeDrawingPublication Publication = new("project-1", "main", "base-1", "operation-1", 3);
    private readonly ServiceStandIn _service = new();

    public void Dispose() => _service.Dispose();

    /// <summary>A project bound to the service's project, whose accepted design is <see cref="Publication"/>, as forward apply leaves it.</summary>
    private static Document AcceptedProject()
    {
        var document = IfcDocuments.Project();
        // Binding and checkpoint are written in one transaction; the lambda returns true because
        // InTransaction needs a result, which is then discarded.
        IfcDocuments.InTransaction(document, () =>
        {
            ProjectBinding.Write(document, new ProjectBindingData
            {
                State = ProjectBindingState.Bound, OwnerType = "user", OwnerId = "user-1",
                ProjectId = Publication.ProjectId, ServiceBaseUrl = "http://127.0.0.1/",
            });
            var snapshot = new ModelSnapshot
            {
                ProjectId = Publication.ProjectId, BranchId = Publication.BranchId, BaseHash = Publication.BaseHash,
                OperationId = Publication.OperationId, ContentRevision = Publication.ContentRevision, Entities = [],
            };
            // The checkpoint is keyed by RevitDocumentKeys for this document, and its outcome
            // repeats Publication's operation id and base hash.
            AcceptedCheckpointStorage.Write(document, AcceptedCheckpoint.Create(
                RevitDocumentKeys.SaveInvariantKeyFor(document, Log.Logger), snapshot, [], new Dictionary<string, Guid?>(),
                new AcceptedCheckpointOutcome("native-1", Publication.OperationId, "intent-1", Publication.BaseHash)));
            return true;
        });
        return document;
    }

    private async Task<NativeDrawingResult> Request(RevitDrawingProvisioner drawings, NativeDrawingSpec drawing)
    {
        var client = _service.Client();
        var permit = await client.RequestNativeDrawingPermitAsync(_service.SessionId, _service.SessionToken,
            new NativeDrawingRequest(Publication, drawing), CancellationToken.None);
        // The activity is marked not busy, not held and without unread human edits; the result is
        // then completed against the same permit before it is returned.
        var result = drawings.Provision(permit, new NativeDrawingActivity(Publication, Busy: false, Held: false, HumanEditsUnread: false));
        await client.CompleteNativeDrawingAsync(_service.SessionId, _service.SessionToken, permit, result, CancellationToken.None);
        return result;
    }

    /// <summary>
    /// Builds a floor plan spec at the given level using the document's first floor-plan view type;
    /// First throws if there is none. The refusal test passes a level id that no Level has.
    /// </summary>
    private static NativeDrawingSpec Plan(Document document, string levelUniqueId) => new("level-1", "plan", "floor_plan")
    {
        Name = "Level 1 - Plan",
        LevelUniqueId = levelUniqueId,
        ViewTypeUniqueId = new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
            .First(type => type.ViewFamily == ViewFamily.FloorPlan).UniqueId,
        Scale = 100,
        Crop = new DrawingCrop(-1, -1, 12, 8),
        ViewRange = new DrawingViewRange(2.5, 1.2, 0, -0.5),
    };

    [Fact]
    public async Task ARequestedPlanIsDrawnAtItsLevelAndARepeatedRequestReusesItsReceipt()
    {
        var document = AcceptedProject();
        var level = IfcDocuments.FirstLevel(document);
        using var drawings = new RevitDrawingProvisioner(document);

        var plan = await Request(drawings, Plan(document, level.UniqueId));
        // The same spec, sent through the same provisioner a second time, must come back as reused
        // with the first plan's native unique id.
        var again = await Request(drawings, Plan(document, level.UniqueId));

        Assert.True(plan.Status == "created", plan.Reason);
        var view = Assert.IsType<ViewPlan>(document.GetElement(plan.NativeUniqueId));
        Assert.Equal(level.Id, view.GenLevel!.Id);
        Assert.Equal("Level 1 - Plan", view.Name);
        Assert.Equal("reused", again.Status);
        Assert.Equal(plan.NativeUniqueId, again.NativeUniqueId);
        // Every attempt the service recorded for this session must carry a result.
        Assert.All(_service.Sessions.DrawingAttemptsOf(_service.SessionId), attempt => Assert.NotNull(attempt.Result));
    }

    [Fact]
    public async Task APlanOfALevelTheDocumentDoesNotHoldIsRefusedAndNothingIsDrawn()
    {
        var document = AcceptedProject();
        // Counted before the request so a refusal can be shown to leave the number of plans
        // unchanged.
        int plansBefore = new FilteredElementCollector(document).OfClass(typeof(ViewPlan)).GetElementCount();
        using var drawings = new RevitDrawingProvisioner(document);

        var result = await Request(drawings, Plan(document, "no-such-level"));

        Assert.Equal("refused", result.Status);
        Assert.Contains("Level", result.Reason);
        Assert.True(result.DefinitiveNoEffect);
        Assert.Equal(plansBefore, new FilteredElementCollector(document).OfClass(typeof(ViewPlan)).GetElementCount());
    }

    [Fact]
    public async Task ARequestedSheetIsMadeWithItsTitleblock()
    {
        var document = AcceptedProject();
        var titleBlock = IfcDocuments.TitleBlockType(document);
        using var drawings = new RevitDrawingProvisioner(document);

        var result = await Request(drawings, new NativeDrawingSpec("sheet-1", "sheet", "sheet")
        {
            Name = "Plans", SheetNumber = "A101", TitleBlockTypeUniqueId = titleBlock.UniqueId,
        });

        Assert.True(result.Status == "created", result.Reason);
        var sheet = Assert.IsType<ViewSheet>(document.GetElement(result.NativeUniqueId));
        Assert.Equal("A101", sheet.SheetNumber);
        // Single fails unless exactly one titleblock instance exists; it must use the given type
        // and be owned by the new sheet.
        var placed = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType().Single();
        Assert.Equal(titleBlock.Id, placed.GetTypeId());
        Assert.Equal(sheet.Id, placed.OwnerViewId);
    }

    [Fact]
    public async Task ARequestedViewportPlacesThePlanOnTheSheet()
    {
        var document = AcceptedProject();
        using var drawings = new RevitDrawingProvisioner(document);
        // Plan and sheet are made through the same request path; their native unique ids become
        // the viewport's view and sheet, placed at point (0.4, 0.3).
        var plan = await Request(drawings, Plan(document, IfcDocuments.FirstLevel(document).UniqueId));
        var sheet = await Request(drawings, new NativeDrawingSpec("sheet-1", "sheet", "sheet")
        {
            Name = "Plans", SheetNumber = "A101", TitleBlockTypeUniqueId = IfcDocuments.TitleBlockType(document).UniqueId,
        });

        var result = await Request(drawings, new NativeDrawingSpec("viewport-1", "viewport", "viewport")
        {
            SheetUniqueId = sheet.NativeUniqueId, ViewUniqueId = plan.NativeUniqueId, Point = new DrawingPoint2(0.4, 0.3),
        });

        Assert.True(result.Status == "created", result.Reason);
        var viewport = Assert.IsType<Viewport>(document.GetElement(result.NativeUniqueId));
        Assert.Equal(document.GetElement(sheet.NativeUniqueId).Id, viewport.SheetId);
        Assert.Equal(document.GetElement(plan.NativeUniqueId).Id, viewport.ViewId);
    }
}
