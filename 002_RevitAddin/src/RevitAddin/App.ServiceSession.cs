namespace RevitAddin;

/// <summary>The pane's live session with the service.</summary>
public sealed partial class App
{
    /// <summary>The session the pane established with the service; null while signed out.</summary>
    public static ReverseSession? CurrentReverseSession { get; set; }

    static partial void ReleaseSession() => CurrentReverseSession = null;
}
