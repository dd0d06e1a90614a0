/*
 * Drives a RevitEventHub against a UI application. The hub attaches to the controlled application
 * once and forwards host idling and document creation to handlers added on the hub.
 * DetachPayloadHandlers drops those handlers while the hub's own host subscription stays.
 * Detaching the hub stops all forwarding, may be repeated, and allows a fresh Attach.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using RevitAddin.Loader;
using Xunit;

namespace RevitAddin.Tests.Loader;

/// <summary>
/// The hub is the host's only subscriber: payloads come and go on its forwarded events while the
/// host-side subscriptions stay fixed for the session.
/// </summary>
public class RevitEventHubTests
{
    /// <summary>
    /// Gives each test its own UI application and a controlled application with a new add-in id, so
    /// no host events are shared between tests.
    /// </summary>
    private static (UIApplication Ui, UIControlledApplication Controlled) Session()
    {
        var ui = new UIApplication(new Application());
        return (ui, new UIControlledApplication(ui, new AddInId(Guid.NewGuid())));
    }

    [Fact]
    public void Host_events_reach_the_payload_until_its_handlers_are_dropped_while_the_hub_stays_attached()
    {
        var (ui, controlled) = Session();
        var hub = new RevitEventHub();
        hub.Attach(controlled);
        var seen = new List<string>();
        // The sender is compared with the session's UI application, so the entry shows the hub
        // passes the host's sender through.
        hub.Idling += (sender, _) => seen.Add(sender == ui ? "idle from the session" : "idle");
        hub.DocumentCreated += (_, args) => seen.Add("created " + args.Document.Title);

        ui.RaiseIdling();
        ui.Application.NewProjectDocument(UnitSystem.Metric);
        hub.DetachPayloadHandlers();
        // With the payload handlers dropped, this idling reaches no handler, which is why the
        // expected list has a single idle entry.
        ui.RaiseIdling();
        // The next payload's handler is reached through the same host subscription.
        hub.DocumentCreated += (_, _) => seen.Add("created, next payload");
        ui.Application.NewProjectDocument(UnitSystem.Metric);

        Assert.Equal(["idle from the session", "created Project1", "created, next payload"], seen);
    }

    [Fact]
    public void The_hub_attaches_once_and_a_detached_hub_forwards_nothing_and_may_attach_again()
    {
        var (ui, controlled) = Session();
        var hub = new RevitEventHub();
        var created = 0;
        hub.DocumentCreated += (_, _) => created++;

        hub.Attach(controlled);
        // A second Attach while attached throws; the two Detach calls show a repeated detach is
        // accepted.
        Assert.Throws<InvalidOperationException>(() => hub.Attach(controlled));
        hub.Detach(controlled);
        hub.Detach(controlled);
        ui.Application.NewProjectDocument(UnitSystem.Metric);
        Assert.Equal(0, created);

        hub.Attach(controlled);
        ui.Application.NewProjectDocument(UnitSystem.Metric);
        Assert.Equal(1, created);
    }
}
