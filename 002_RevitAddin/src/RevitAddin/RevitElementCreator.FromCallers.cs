using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Members of the element creator that its other pieces call and the first commit lacks, written
/// from those calls: the guarded update arm, the replaced original's delete, and the reviewed pipe
/// end adapters over the MEP join helpers.
/// </summary>
public sealed partial class RevitElementCreator
{
    /// <summary>
    /// The update behind <see cref="Update"/>: the kind's creator writes the fields the context
    /// authorizes. No document holds the update; a vanished element reports missing.
    /// </summary>
    private UpdateResult UpdateGuarded(long elementId, IElementCommand target, UpdateContext context)
    {
        if (_activeDocument is not { } document)
            return UpdateOutcome.GeometryHeldFor;
        if (document.GetElement(new ElementId(elementId)) is null)
            return UpdateOutcome.ElementMissing;
        return UpdateCore(elementId, target, context, NativeUpdateFields.Authorized(context, target));
    }

    /// <summary>The replaced original's delete: guarded, as a replacement, within its proven closure.</summary>
    private DeleteOutcome DeleteOriginal(long elementId, IElementCommand target, IReadOnlySet<long> closure,
        RevitReadOnlyFamilyValues? requiredValues)
        => DeleteGuarded(elementId, target.SourceName, true, closure, requiredValues);

    /// <summary>The pipe a reviewed end names in the active document, or null when it does not resolve.</summary>
    private Pipe OwnedPipe(Document doc, ReviewedPipeEnd end)
    {
        var open = new OpenTransaction { doc = doc };
        return ResolvePipe(end, ref open);
    }

    /// <summary>True when the pipe is this pass's own and its reviewed end's peer may be written.</summary>
    private bool ReviewedEndMatches(Pipe pipe, ReviewedPipeEnd end)
    {
        var open = new OpenTransaction { doc = pipe.Document };
        return MayJoin(pipe, end, ref open);
    }

    /// <summary>The watch-state of the routed end of the pipe, observed before the join.</summary>
    private PipeEndState EndState(Pipe pipe, int end)
    {
        var open = new OpenTransaction { doc = pipe.Document };
        return CapturePipeEnd(pipe, end, ref open);
    }
}
