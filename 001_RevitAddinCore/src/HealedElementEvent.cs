/*
 * Turns a list of healed elements into one healed-elements event, copying each element's name,
 * kind and id into an item in list order, and marking the event as an automation action with the
 * forward-apply-heal reason.
 */
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>An element that was healed, as reported in the healed-elements event.</summary>
public sealed record HealedElement(string Name, string Kind, long ElementId);

public static class HealedElementsEventFactory
{
    public static ElementsHealedEvent Build(IReadOnlyList<HealedElement> elements)
    {
        // A null list throws; an empty one yields an event with no items.
        ArgumentNullException.ThrowIfNull(elements);
        var items = new List<HealedElementItem>(elements.Count);
        foreach (var element in elements)
        {
            items.Add(new HealedElementItem
            {
                Name = element.Name,
                Kind = element.Kind,
                ElementId = element.ElementId,
            });
        }

        return new ElementsHealedEvent
        {
            Actor = "automation",
            Reason = "forward_apply_heal",
            Payload = new ElementsHealedPayload { Elements = items },
        };
    }
}
