using System.Collections.Concurrent;
using Autodesk.Revit.UI;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// The family type a placement would use, as an image, so a choice in the list shows what it
/// points at. Rendering needs the Revit API context, so render jobs are queued and answered
/// from an external event.
/// </summary>
public sealed class RevitFamilyTypePreviewHandler : IExternalEventHandler
{
    private readonly ILogger _log;
    private ExternalEvent? _event;
    private readonly ConcurrentQueue<ProjectPreviewJob> _pending = new();

    public RevitFamilyTypePreviewHandler(ILogger log)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
        Previews = new FamilyTypePreviews(
            () => App.FamilyLibraryIndex?.Current,
            FamilyFileStreams.ReadPreview,
            message => _log.Warning("[family-preview] {Message}", message))
        {
            RenderOnApiContext = Enqueue,
        };
    }

    public FamilyTypePreviews Previews { get; }

    public void Bind(ExternalEvent externalEvent) => _event = externalEvent;

    public string GetName() => "Lanlafen AI family type preview";

    private void Enqueue(ProjectPreviewJob job)
    {
        // Before Bind, a job fails at once instead of waiting in a queue that no event would
        // drain.
        if (_event is null)
        {
            Previews.FailProject(job, new InvalidOperationException("the preview handler is not bound yet"));
            return;
        }

        _pending.Enqueue(job);
        // The message loop is woken after the raise so that the queued jobs get answered.
        _event.Raise();
        App.WakeRevitMessageLoop();
    }

    public void Execute(UIApplication app)
    {
        // The document is null when no UI document is active, and jobs are still answered with it.
        // One Execute drains every job queued so far.
        var document = app.ActiveUIDocument?.Document;
        while (_pending.TryDequeue(out var job))
            ProjectTypePreview.Answer(Previews, document, job);
    }
}
