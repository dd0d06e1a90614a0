namespace RevitAddin;

/// <summary>The pane's live session with the service.</summary>
public sealed partial class App
{
    /// <summary>The session the pane established with the service; null while signed out.</summary>
    public static ReverseSession? CurrentReverseSession { get; set; }

    /// <summary>The client of the service the pane's current pass talks to; null before the pane attaches.</summary>
    public static RevitAddin.Core.ServiceClient? CurrentServiceClient { get; set; }

    /// <summary>The service origin a sign-in moved the session to; null while it is the configured one.</summary>
    public static string? CurrentServiceBaseUrl { get; set; }

    /// <summary>The model changes accepted here and not yet acknowledged by the service; one store per payload run.</summary>
    public static RevitAddin.Core.PendingModelRequests ModelIntents { get; private set; } = new();

    /// <summary>Reads the session's model now (the SSE peer's catch-up); null while no peer runs.</summary>
    public static Func<Task>? ForwardCatchUp { get; set; }

    /// <summary>Runs a forward apply that waited (for a hold, a claim or an accepted save); null while none can run.</summary>
    public static Action? RequestForwardApplyIfPending { get; set; }

    static partial void ReleaseSession()
    {
        CurrentReverseSession = null;
        CurrentServiceClient = null;
        CurrentServiceBaseUrl = null;
        ForwardCatchUp = null;
        RequestForwardApplyIfPending = null;
        ModelIntents = new RevitAddin.Core.PendingModelRequests();
    }
}
