using System;

namespace RevitAddin.Update;

/// <summary>
/// What the update row should say. Each state carries its own copy, so
/// <see cref="Text"/> renders without re-deriving the build label. States that point the
/// user at an installer expose it through <see cref="InstallerLink"/> (HTTPS only).
/// </summary>
public abstract record UpdateNotice
{
    /// <summary>Shown when an installer link is available.</summary>
    private const string InstallTheLatest =
        "Install the latest Corvane Assist add-in.";

    /// <summary>
    /// Shown only when no installer URL is acceptable for this build: a support fallback.
    /// </summary>
    private const string ContactForSupport =
        "Contact your IT admin or support@corvane.example for support (e.g., to install the latest Corvane Assist add-in).";

    /// <summary>
    /// The private constructor means only the records nested here can derive, so the set of states
    /// is closed and a switch over them can cover every case.
    /// </summary>
    private UpdateNotice()
    {
    }

    /// <summary>The copy shown for this state.</summary>
    public abstract string Text { get; }

    /// <summary>The HTTPS installer link for this state, or <c>null</c> when there is none.</summary>
    public virtual Uri? InstallerLink => null;

    /// <summary>Nothing to say — the Update row stays hidden.</summary>
    public sealed record None : UpdateNotice
    {
        /// <summary>
        /// Empty copy goes with the hidden row. InstallerLink stays null here because None does not
        /// override it.
        /// </summary>
        public override string Text => string.Empty;
    }

    /// <summary>
    /// Built. To run it: reload in place when <see cref="LiveSwap"/> is set — otherwise
    /// restart Revit. <see cref="Required"/> is in the equality members so a required
    /// copy differs from an optional one.
    /// </summary>
    public sealed record Ready(string Label, bool LiveSwap, bool Required) : UpdateNotice
    {
        /// <summary>Exact upgrade button label.</summary>
        public const string ReloadNow = "Reload now";
        /// <summary>Optional demotion button label.</summary>
        public const string Later = "Later";

        /// <inheritdoc />
        public override string Text => (LiveSwap, Required) switch
        {
            (true, false) => $"Corvane Assist {Label} is ready.",
            (true, true) => $"Corvane Assist {Label} is required to keep working with this server.",
            (false, false) => $"Corvane Assist {Label} is ready. Restart Revit to start using it.",
            (false, true) =>
                $"Sync is paused: this server needs Corvane Assist {Label}. Save your work, then restart Revit to update.",
        };

        /// <summary>Show the "Reload now" button — only when a live swap is possible.</summary>
        public bool OffersReloadNow => LiveSwap;

        /// <summary>Show "Later" only for an optional update.</summary>
        public bool OffersLater => !Required;
    }

    /// <summary>
    /// Sync is paused because the add-in does not match the server; the copy points at
    /// the installer when its URL is acceptable, otherwise at support.
    /// </summary>
    public sealed record SyncPaused(string ClientUpdateUrl) : UpdateNotice
    {
        /// <inheritdoc />
        public override Uri? InstallerLink => HttpsLinkOrNull(ClientUpdateUrl);

        /// <inheritdoc />
        public override string Text => $"Sync is paused: this Corvane Assist add-in does not match this server. {InstallAction(InstallerLink)}";
    }

    /// <summary>Waiting for current work to finish before updating to <paramref name="Label"/>.</summary>
    public sealed record Waiting(string Label) : UpdateNotice
    {
        /// <summary>
        /// Label is inserted as given. This state offers no link or button.
        /// </summary>
        public override string Text => $"Waiting for Corvane Assist to finish before updating to {Label}…";
    }

    /// <summary>
    /// The staged build could not be loaded live; a Revit restart finishes the update.
    /// </summary>
    public sealed record RestartRequired(string Label) : UpdateNotice
    {
        /// <summary>
        /// This shares the "is ready" opening with Ready when it has no live swap, but it ends with
        /// "finish the update". It has no installer link.
        /// </summary>
        public override string Text => $"Corvane Assist {Label} is ready. Restart Revit to finish the update.";
    }

    /// <summary>Live swap landed on <paramref name="Label"/>.</summary>
    public sealed record Updated(string Label) : UpdateNotice
    {
        /// <summary>
        /// Label is the build that is now running, not a staged one.
        /// </summary>
        public override string Text => $"Corvane Assist updated to {Label}.";
    }

    /// <summary>Couldn't finish the swap; still running <paramref name="RunningLabel"/>.</summary>
    public sealed record Failed(string RunningLabel, string Reason) : UpdateNotice
    {
        /// <summary>
        /// Reason never appears in the copy, but it is still a record member, so two failures that
        /// differ only in Reason compare unequal.
        /// </summary>
        public override string Text => $"Update failed — still running Corvane Assist {RunningLabel}.";
    }

    /// <summary>Sync isn't running. Carries the installer link when there is one.</summary>
    public sealed record NotRunning(string Reason, string? ClientUpdateUrl = null) : UpdateNotice
    {
        /// <inheritdoc />
        public override Uri? InstallerLink => HttpsLinkOrNull(ClientUpdateUrl);

        /// <inheritdoc />
        public override string Text => InstallerLink is null
            ? "Corvane Assist could not start. Restart Revit; if it keeps happening, reinstall Corvane Assist."
            : "Corvane Assist could not start. Restart Revit; if it keeps happening, install the latest Corvane Assist add-in.";
    }

    /// <summary>
    /// The update needs a newer add-in than the one installed, so an in-process upgrade
    /// can't apply — a newer add-in must be installed.
    /// </summary>
    public sealed record NeedsInstaller(string ClientUpdateUrl) : UpdateNotice
    {
        /// <inheritdoc />
        public override Uri? InstallerLink => HttpsLinkOrNull(ClientUpdateUrl);

        /// <inheritdoc />
        public override string Text => $"This Corvane Assist update needs a newer add-in. {InstallAction(InstallerLink)}";
    }

    /// <summary>
    /// Every state that carries a URL goes through this one check. Text reads InstallerLink, so the
    /// copy and the link are always judged from the same URL string.
    /// </summary>
    private static Uri? HttpsLinkOrNull(string? clientUpdateUrl) =>
        InstallerUrlResolver.TryParseHttpsUri(clientUpdateUrl);

    /// <summary>
    /// A missing or rejected link falls back to the support copy, so "install the latest" never
    /// appears without a link to act on.
    /// </summary>
    private static string InstallAction(Uri? installerLink) =>
        installerLink is null ? ContactForSupport : InstallTheLatest;
}
