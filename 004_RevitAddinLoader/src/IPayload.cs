using System.Windows;
using Serilog;
using RevitAddin.Update;

namespace RevitAddin.Loader;

/// <summary>
/// The dockable pane registered by the loader, whose content a payload fills.
/// </summary>
public interface IPaneHost
{
    Autodesk.Revit.UI.DockablePaneId Id { get; }

    /// <summary>
    /// What the loader registered the pane under.
    /// </summary>
    string RegisteredTitle { get; }

    /// <summary>
    /// The pane stays registered under the loader's Id and title; a payload only supplies what it
    /// shows.
    /// </summary>
    void SetContent(FrameworkElement content);
}

/// <summary>
/// Everything a payload may touch of the Revit session.
///
/// Deliberately the whole of it: a payload that reaches past this is doing the loader's
/// job, and doing it where the loader can neither see it nor remove it.
/// </summary>
public interface IPayloadHost
{
    /// <summary>
    /// These are the hub's forwarded events, not the host's own, so the loader can drop a payload's
    /// handlers without touching what the host has subscribed.
    /// </summary>
    IRevitEvents Events { get; }
    IRibbonHost Ribbon { get; }
    IPaneHost Pane { get; }
    ILogger Logger { get; }

    /// <summary>Install folder of the running payload.</summary>
    string InstallDirectory { get; }

    /// <summary>The host's version as printed.</summary>
    string RevitVersion { get; }

    /// <summary>
    /// SHA-256 of the payload the running session loaded.
    /// </summary>
    string RunningPayloadSha256 { get; }

    /// <summary>
    /// Hands a verified offer to the loader, which installs it as the payload to load
    /// after the next restart.
    /// </summary>
    void OfferPayload(PayloadOffer offer);
}

/// <summary>
/// The loader's entire obligation to whatever it has loaded.
/// </summary>
public interface IPayload
{
    /// <summary>
    /// The host passed here is the whole surface the payload may use.
    /// </summary>
    void Start(IPayloadHost host);
    /// <summary>
    /// Stop does not report whether commands have returned; IsIdle answers that separately.
    /// </summary>
    void Stop();

    /// <summary>
    /// True once every command this payload started has returned.
    /// </summary>
    bool IsIdle { get; }

    /// <summary>Identity of the build, so a report names what it is about.</summary>
    string SourceCommit { get; }

    /// <summary>
    /// The product's name as shown to the user.
    /// </summary>
    string Label { get; }
}
