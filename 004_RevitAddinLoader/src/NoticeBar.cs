using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using RevitAddin.Update;
using Serilog;

namespace RevitAddin.Loader;

/// <summary>
/// The update notice - a WPF element the loader hangs inside the shell's own pane, not a window of
/// its own.  It shows the notice text (as a link when the notice carries an installer link) and the
/// "Reload now" / "Later" actions the notice offers.
///
/// Layout is <b>responsive</b>: the message and its actions sit side by side (actions docked right) on
/// any normal pane width, and only when the pane is too narrow for that does the panel re-arrange -
/// layout is decided in <see cref="MeasureOverride"/>, the one place that knows the offered width.
/// </summary>
internal sealed class NoticeBar : Border
{
    private readonly TextBlock _text;
    private readonly Button _reloadNow;
    private readonly Button _later;
    private readonly StackPanel _actions;
    private readonly ILogger _log;
    private readonly Func<bool> _isLight;
    private readonly Func<bool> _highContrast;

    /// <summary>
    /// The theme and high-contrast queries are evaluated on each Show call, not once here.
    /// </summary>
    public NoticeBar(Action reloadNow, Action later, ILogger log)
        : this(reloadNow, later, log, RevitUiThemeQuery.IsLight, () => SystemParameters.HighContrast)
    {
    }

    /// <summary>
    /// Test seam: <see cref="Show"/> reads the theme and the high-contrast state at call time, so a test
    /// can supply both without going through <see cref="RevitUiThemeQuery.IsLight"/>.
    /// </summary>
    internal NoticeBar(Action reloadNow, Action later, ILogger log, Func<bool> isLight, Func<bool> highContrast)
    {
        ArgumentNullException.ThrowIfNull(reloadNow);
        ArgumentNullException.ThrowIfNull(later);
        // Required because Open logs through it when the link cannot be opened.
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _isLight = isLight ?? throw new ArgumentNullException(nameof(isLight));
        _highContrast = highContrast ?? throw new ArgumentNullException(nameof(highContrast));

        _text = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        _reloadNow = NativeControlTheme.NewTextButton();
        _later = NativeControlTheme.NewTextButton();
        _actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

        NativeControlTheme.ShapeCard(this);
        _text.FontSize = NativeControlMetrics.ControlFontSize;
        _reloadNow.Content = "Reload now";
        _later.Content = "Later";
        System.Windows.Automation.AutomationProperties.SetName(_reloadNow, "Reload now");
        System.Windows.Automation.AutomationProperties.SetName(_later, "Later");
        _reloadNow.Click += (_, _) => reloadNow();
        _later.Click += (_, _) => later();

        _actions.Children.Add(_reloadNow);
        _actions.Children.Add(_later);
        // Only the initial dock; MeasureOverride resets it on every measure.
        DockPanel.SetDock(_actions, Dock.Right); // the docked-right home while the pane is wide enough

        // DockPanel docks children in order. _actions must come first so the last child, _text,
        // fills whatever space remains.
        Child = new DockPanel { LastChildFill = true, Children = { _actions, _text } };
        // Starts collapsed, and leaves the palette and buttons painted before the first real
        // notice arrives.
        Show(new UpdateNotice.None()); // start hidden
    }

    /// <summary>
    /// Re-render the notice: the palette is looked up from the light/dark query, and high contrast
    /// replaces it with the system colours.  <paramref name="notice"/> carries the message and the
    /// optional installer link; this method owns the mapping from notice variants to UI.
    /// </summary>
    public void Show(UpdateNotice notice)
    {
        ArgumentNullException.ThrowIfNull(notice);
        var installerLink = notice.InstallerLink;
        var palette = NativeControlTheme.For(_isLight());
        var highContrast = _highContrast();

        Background = highContrast ? SystemColors.WindowBrush : palette.Surface;
        BorderBrush = highContrast ? SystemColors.WindowTextBrush : palette.CardBorder;
        var ink = highContrast ? SystemColors.WindowTextBrush : palette.Ink;
        _text.Foreground = ink;
        NativeControlTheme.PaintTextButton(_reloadNow, ink, palette.ControlBorder, primary: true);
        // In high contrast, the Later border uses the system text colour instead of the palette
        // grey.
        NativeControlTheme.PaintTextButton(_later, ink, highContrast ? ink : palette.ControlBorder, primary: false);
        // In high contrast the primary action uses the system highlight pair so it stays
        // functional and legible.
        if (highContrast)
        {
            // Must run after PaintTextButton, which has just set the primary fill this replaces.
            _reloadNow.Background = _reloadNow.BorderBrush = SystemColors.HighlightBrush;
            _reloadNow.Foreground = SystemColors.HighlightTextBrush;
        }

        // Cleared so repeated Show calls replace the message instead of appending. The previous
        // hyperlink and its handler are dropped with it.
        _text.Inlines.Clear();
        if (installerLink is null)
        {
            _text.Inlines.Add(new Run(notice.Text));
        }
        else
        {
            var link = new Hyperlink(new Run(notice.Text))
            {
                ToolTip = installerLink.AbsoluteUri,
                Foreground = ink,
                TextDecorations = TextDecorations.Underline,
                // The archetype's focus-ring: Hyperlink's own keyboard highlight is a thin
                // same-hue outline with no sanctioned CONTRAST pair.
                FocusVisualStyle = NativeControlTheme.FocusRing(ink),
            };
            System.Windows.Automation.AutomationProperties.SetName(link, notice.Text);
            link.Click += (_, _) => Open(installerLink);
            _text.Inlines.Add(link);
        }

        // Only a Ready notice can show buttons; every other variant hides both.
        _reloadNow.Visibility = notice is UpdateNotice.Ready { OffersReloadNow: true } ? Visibility.Visible : Visibility.Collapsed;
        _later.Visibility = notice is UpdateNotice.Ready { OffersLater: true } ? Visibility.Visible : Visibility.Collapsed;
        // With no visible button the whole panel collapses, so its margin takes no space beside
        // the text.
        _actions.Visibility = _reloadNow.Visibility == Visibility.Visible || _later.Visibility == Visibility.Visible
            ? Visibility.Visible : Visibility.Collapsed;
        // Only None hides the bar. Other variants show even with no actions.
        Visibility = notice is UpdateNotice.None ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The responsive arrangement, decided here because <see cref="MeasureOverride"/> is the one place
    /// that knows the offered width.  From 440 px up the message and the docked-right actions share
    /// the same row; on a narrower pane the message takes the full width above the actions.
    /// </summary>
    protected override Size MeasureOverride(Size constraint)
    {
        // An unconstrained (infinite) width counts as wide. For example, 439 is narrow and 440 is
        // side by side.
        var narrow = constraint.Width < 440;
        // Set before base.MeasureOverride so the DockPanel measures with this arrangement in the
        // same pass.
        DockPanel.SetDock(_actions, narrow ? Dock.Bottom : Dock.Right);
        _actions.HorizontalAlignment = narrow ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        // Stacked, 8 px separates the actions from the text above. Side by side, 12 px separates
        // them from the text on the left.
        _actions.Margin = narrow ? new Thickness(0, 8, 0, 0) : new Thickness(12, 0, 0, 0);
        return base.MeasureOverride(constraint);
    }

    // Opens the link with the OS handler.
    private void Open(Uri installerLink)
    {
        try
        {
            // UseShellExecute must be true for a URL to open in the default browser on .NET. The
            // returned process, possibly null, is disposed at once.
            using var process = Process.Start(new ProcessStartInfo(installerLink.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // Only logged; the user sees no message when the link fails to open.
            _log.Warning(ex, "[loader] could not open the installer link {Link}", installerLink);
        }
    }
}
