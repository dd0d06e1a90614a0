/*
 * Maps each touched sketch whose class name is listed in CheckpointTouches.OwnedPartClasses, and
 * each element that sketch holds, to the sketch's owner element, which may be null.
 */
using Autodesk.Revit.DB;
using RevitAddin.Core;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin;

internal static class RevitSketchOwners
{
    internal static Dictionary<long, Element?> Of(Document document, IEnumerable<long> touched)
    {
        var owners = new Dictionary<long, Element?>();
        foreach (var sketch in touched
                     .Select(id => document.GetElement(new ElementId(id)))
                     .OfType<Sketch>()
                     .Where(sketch => CheckpointTouches.OwnedPartClasses.Contains(sketch.GetType().Name)))
        {
            var owner = document.GetElement(sketch.OwnerId);
            owners[sketch.Id.Value] = owner;
            // The sketch plane is left out, and TryAdd keeps the first owner recorded when parts
            // are shared between sketches.
            foreach (var part in sketch.GetAllElements().Where(part => part != sketch.SketchPlane?.Id))
                owners.TryAdd(part.Value, owner);
        }

        return owners;
    }
}
