/*
 * Tests the decision beneath the pane without a Revit session. PaneProjectBinding.Decide takes a
 * document's binding stamp, its key and title, the per-document project memory, an optional
 * reconnect request and a central-file flag, and returns either the project to open or the
 * Reconnect card to show. ReconnectRequest and ReconnectBind are also checked on their own: which
 * project a request admits, which later actions or stamps leave it open, and when a bind discards
 * held captures.
 */
using RevitAddin.Core;
using Xunit;

namespace RevitAddin.Tests.Payload;

/// <summary>Beneath the pane: which project the page opens for a document, and when the Reconnect card stands.</summary>
public class PaneProjectBindingTests
{
    /// <summary>
    /// Builds a bound stamp for the project and, when bound is false, returns its Unbind at a fixed
    /// instant instead, so both kinds carry the same project id; the `is var data` pattern names
    /// the new object so the conditional can return it or its unbound form.
    /// </summary>
    private static ProjectBindingData Stamp(string projectId, bool bound) => new ProjectBindingData
    {
        State = ProjectBindingState.Bound,
        OwnerType = "user",
        OwnerId = "dev",
        ProjectId = projectId,
        ServiceBaseUrl = "http://127.0.0.1:5080",
    } is var data && bound ? data : data.Unbind(new DateTimeOffset(2026, 12, 1, 9, 0, 0, TimeSpan.Zero));

    [Fact]
    public void A_disconnected_document_shows_the_reconnect_card_until_its_reconnect_request_asks_for_the_previous_project()
    {
        var memory = new DocumentProjectMemory();
        var stamp = Stamp("project-7", bound: false);

        // The same stamp and memory are decided twice, first with no request and then with a
        // Previous reconnect for doc-1; only the request differs, so the card going away and
        // project-7 coming back are due to the request alone.
        var card = PaneProjectBinding.Decide(stamp, "doc-1", "Tower", memory, null, false, null);
        var request = ReconnectRequest.For("doc-1", stamp, ReconnectTarget.Previous);
        var reconnecting = PaneProjectBinding.Decide(stamp, "doc-1", "Tower", memory, request, false, null);

        Assert.True(card.ShowsReconnectCard);
        Assert.Null(card.ProjectId);
        // The card carries the disconnected project as JSON, holding the project id and the
        // document title that the pane shows on it.
        Assert.Contains("\"projectId\":\"project-7\"", card.DisconnectedProjectJson);
        Assert.Contains("\"docTitle\":\"Tower\"", card.DisconnectedProjectJson);
        Assert.False(reconnecting.ShowsReconnectCard);
        Assert.Equal("project-7", reconnecting.ProjectId);
        // Another document's request leaves this one's card standing.
        Assert.True(PaneProjectBinding.Decide(stamp, "doc-2", "Annex", memory, request, false, null).ShowsReconnectCard);
    }

    [Fact]
    public void A_model_connected_to_its_central_file_opens_no_project_whatever_its_stamp()
    {
        // The true argument marks the document as connected to its central file; even a bound
        // stamp for project-7 then yields no project and no card.
        var target = PaneProjectBinding.Decide(Stamp("project-7", bound: true), "doc-1", "Tower", new DocumentProjectMemory(), null, true, null);

        Assert.True(target.ConnectedToCentral);
        Assert.False(target.ShowsReconnectCard);
        Assert.Null(target.ProjectId);
    }

    [Fact]
    public void A_reconnect_request_is_settled_only_when_the_document_is_bound_again()
    {
        // A New reconnect built from an unbound project-7 stamp admits only a different project
        // for doc-1: project-9 passes and the previous project-7 does not.
        var request = ReconnectRequest.For("doc-1", Stamp("project-7", bound: false), ReconnectTarget.New);

        Assert.False(request.Admits("doc-1", "project-7"));
        Assert.True(request.Admits("doc-1", "project-9"));
        // SettledBy hands back the same request while it stays open (a reconnect action, or a
        // stamp that is still unbound), and returns null once a Bind action settles it.
        Assert.Same(request, ReconnectRequest.SettledBy(request, "doc-1", ProjectAttachAction.ReconnectDisconnected));
        Assert.Same(request, ReconnectRequest.SettledBy(request, "doc-1", Stamp("project-7", bound: false)));
        Assert.Null(ReconnectRequest.SettledBy(request, "doc-1", ProjectAttachAction.Bind));
        Assert.True(ReconnectBind.Of(request, "doc-1", ProjectAttachAction.Bind, disconnected: true, "project-9").DiscardsHeldCaptures);
    }
}
