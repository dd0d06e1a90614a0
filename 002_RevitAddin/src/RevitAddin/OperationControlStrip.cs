/*
 * A collapsible WPF status card for a running model update shows its state, the number of queued
 * changes, a progress bar and Pause and Stop buttons. Refresh is the central path. It reads the
 * guard state and the injected delegates, lets OperationControlStatus.For turn them into a view,
 * then sets text, visibility, sizing, layout, colours and the headline animation from that view.
 * LimitWidth, Toggle and the Pause and Stop handlers each change some state and then call Refresh.
 * The layout is rebuilt only when the expanded flag, the narrow flag or the control set changes,
 * and Refresh must run on the dispatcher thread that owns the root grid.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using RevitAddin.Core;
using RevitAddin.Loader;

namespace RevitAddin {
    public sealed partial class OperationControlStrip : IOperationProgressContent, IDisposable {
        private readonly Grid _root = new();
        private readonly Border _card = new();
        private readonly Grid _layout = new();
        private readonly Border _header = new();
        private readonly Grid _headerLayout = new();
        private const double TitleLeftMargin = 10;
        private readonly Image _logo = new();
        private readonly Image _grip = new() { Width = 10 };
        private readonly TextBlock _headline = new();
        private readonly Button _toggle = new();
        private readonly Button _pause = new();
        private readonly Button _stop = new();
        private readonly StackPanel _actions = new();
        private readonly Grid _footerActions = new();
        private readonly Border _footer = new();
        private readonly ProgressBar _progress = new();
        private readonly StackPanel _details = new();
        private readonly TextBlock _phase = new();
        private readonly TextBlock _pending = new();
        private readonly TextBlock _notice = new() { FontSize = NativeControlMetrics.ControlFontSize };
        private readonly OperationGuard _guard;
        private readonly Func<int> _pendingCount;
        private readonly Action _terminate;
        private readonly Func<OperationControlAction, bool> _confirm;
        private readonly Func<bool> _updateInProgress;
        private readonly Func<string?> _attention;
        private readonly Func<PaneStripTheme.Palette> _theme;
        /// <summary>
        /// Largest queue size seen during the current busy or paused period, so it can be passed
        /// alongside the shrinking pending count; zero means no period is being tracked.
        /// </summary>
        private int _drainTotal;
        private bool _shimmering;
        /// <summary>
        /// Brush last used for the headline; it is compared by reference to detect a palette
        /// change.
        /// </summary>
        private Brush? _shimmerInk;
        private TranslateTransform? _shimmerOffset;
        /// <summary>
        /// Expanded flag and controls used by the last Reflow; null forces the next Reflow to
        /// rebuild.
        /// </summary>
        private bool? _layoutExpanded;
        private OperationControlView? _layoutControls;
        /// <summary>
        /// Starts true, so a LimitWidth call with a width of 420 or more is seen as a change and
        /// triggers a rebuild.
        /// </summary>
        private bool _narrow = true;
        /// <summary>
        /// Set by ShowCompletion so that later Refresh calls re-show the completion state while no
        /// new request is active.
        /// </summary>
        private bool _completionShown;

        /// <summary>
        /// Delegates to the fuller constructor, passing PaneStripTheme.Current as the theme source.
        /// </summary>
        public OperationControlStrip(
            OperationGuard guard,
            Func<int> pendingCount,
            Action terminate,
            Func<OperationControlAction, bool> confirm,
            Func<bool> updateInProgress,
            Func<string?>? attention = null) : this(guard, pendingCount, terminate, confirm, updateInProgress, attention, PaneStripTheme.Current) {
        }

        public FrameworkElement Element => _root;
        public FrameworkElement DragRegion => _header;
        public bool Expanded { get; private set; }
        public bool Requested { get; private set; }

        public void LimitWidth(double width) {
            // The card is never allowed to be narrower than 240. For example, a width of 300 gives
            // MaxWidth 300 and the narrow layout, while a width of 500 gives the wide footer
            // layout.
            _card.MaxWidth = Math.Max(240, width);
            SizeCard();
            var narrow = width < 420;
            if (_narrow == narrow)
                return;
            _narrow = narrow;
            // Clearing the cached layout makes Reflow in the following Refresh rebuild, because a
            // change in width changes the footer rows even when Expanded and the controls are
            // unchanged.
            _layoutExpanded = null;
            Refresh();
        }

        public void Dispose() {
            // Passing null as the animation removes the running shimmer animation from the
            // transform.
            _shimmerOffset?.BeginAnimation(TranslateTransform.XProperty, null);
            _headline.Foreground = _shimmerInk;
            _shimmerOffset = null;
        }

        public void Refresh() {
            // Throws when called off the UI thread, because every element touched below belongs to
            // that dispatcher.
            _root.Dispatcher.VerifyAccess();
            // Focus is captured before Reflow can remove the buttons from their containers and add
            // them again, so it can be restored afterwards.
            var pauseHadFocus = _pause.IsKeyboardFocusWithin;
            var stopHadFocus = _stop.IsKeyboardFocusWithin;
            var state = _guard.State;
            var paused = state == AddinRunState.Paused || state == AddinRunState.Stopped;
            var busy = _updateInProgress();
            // Attention text is only asked for while an update is running and not paused or
            // stopped.
            var attention = busy && !paused ? _attention() : null;
            // Tracking resets when the operation is idle or needs attention. For example, with 5
            // queued at the start, _drainTotal becomes 5 and stays at 5 as the count drops to 3,
            // until the operation goes idle.
            if (!(busy || paused) || attention is not null)
                _drainTotal = 0;

            var pending = _pendingCount();
            if (_drainTotal == 0)
                _drainTotal = pending;
            var view = OperationControlStatus.For(
                state,
                _guard.Halt,
                busy,
                attention,
                pending,
                _drainTotal);

            var working = view.Working;
            Requested = view.Requested;
            _root.Visibility = Requested ? Visibility.Visible : Visibility.Collapsed;
            SetHeadline(view.Headline);
            _phase.Text = "Status: " + view.Phrase;
            _phase.TextWrapping = TextWrapping.Wrap;
            // Raises the total if more changes were queued during the period, so the total is
            // never smaller than the current count.
            _drainTotal = Math.Max(_drainTotal, pending);
            _pending.Text = $"Changes queued: {pending}";
            // The notice and the progress bar appear only while work is running in the expanded
            // view, and the details appear whenever the card is expanded.
            _notice.Visibility = working && Expanded ? Visibility.Visible : Visibility.Collapsed;
            _progress.Visibility = Expanded && working ? Visibility.Visible : Visibility.Collapsed;
            _details.Visibility = Expanded ? Visibility.Visible : Visibility.Collapsed;
            _footer.Visibility = Visibility.Visible;
            _headline.FontSize = NativeControlMetrics.ControlFontSize;
            _headline.FontWeight = FontWeights.Normal;
            _headline.TextWrapping = Expanded ? TextWrapping.Wrap : TextWrapping.NoWrap;
            _headline.TextTrimming = TextTrimming.CharacterEllipsis;
            _card.Padding = Expanded
                ? new Thickness(14, 0, 14, 12)
                : new Thickness(8, 0, 8, 0);
            // Runs again because Expanded may have changed since LimitWidth last sized the card.
            SizeCard();
            var controls = view.Controls;
            Reflow(controls);

            var palette = _theme();
            PaneStripTheme.PaintCard(_card, palette.Surface, palette.CardBorder);
            _logo.Source = palette.WorkingGlyph;
            _grip.Source = RibbonIcon.Grip(palette.Ink);
            _phase.Foreground = palette.Ink;
            _pending.Foreground = palette.Ink;
            _notice.Foreground = palette.WarningInk;
            _progress.Background = palette.CardBorder;
            _progress.Foreground = palette.Accent;
            _header.BorderBrush = palette.CardBorder;
            _header.BorderThickness = Expanded ? new Thickness(0, 0, 0, 1) : new Thickness(0);
            var label = Expanded ? "Collapse update controls" : "Expand update controls";
            AutomationProperties.SetName(_toggle, label);
            _toggle.ToolTip = $"{label}.";
            PaneStripTheme.PaintDisclosureButton(_toggle, palette.Ink, Expanded);
            _pause.Visibility = controls.PauseEnabled ? Visibility.Visible : Visibility.Collapsed;
            _stop.Visibility = controls.StopEnabled ? Visibility.Visible : Visibility.Collapsed;
            // A button whose state is currently active is drawn in the accent colour, which marks
            // it as the control that reverses that state.
            var pauseInk = state == AddinRunState.Paused ? palette.Accent : palette.PauseInk;
            var stopInk = state == AddinRunState.Stopped ? palette.Accent : palette.Destructive;
            PaneStripTheme.PaintActionButton(_pause, controls.Pause, pauseInk, Brushes.Transparent, palette.Ink);
            PaneStripTheme.PaintActionButton(_stop, controls.Stop, stopInk, Brushes.Transparent, palette.Ink);
            PaneStripTheme.SetActionLabelVisibility(_pause, Expanded);
            PaneStripTheme.SetActionLabelVisibility(_stop, Expanded);
            if (Expanded) {
                PaneStripTheme.PaintFooterAction(_pause, controls.Pause, palette);
                PaneStripTheme.PaintFooterAction(_stop, controls.Stop, palette);
            }

            // Focus goes back only to a button that is still enabled, because a button just hidden
            // cannot take focus.
            if (pauseHadFocus && controls.PauseEnabled)
                _pause.Focus();
            if (stopHadFocus && controls.StopEnabled)
                _stop.Focus();
            // The shimmer runs only while work is running, the card is compact and the system
            // setting for client-area animation is on.
            PaintShimmer(working && !Expanded && SystemParameters.ClientAreaAnimation, palette);
            // A completion acknowledgement stays visible until a new request makes Requested true,
            // which clears the flag.
            if (_completionShown && !Requested)
                ShowCompletion();
            else
                _completionShown = false;
        }

        // Acknowledges a completed model update; later refreshes keep it shown
        // until a new request replaces it.
        public void ShowCompletion() {
            // Hides everything except the header and turns the animation off, so only the
            // headline, logo, grip and toggle remain.
            _completionShown = true;
            _root.Visibility = Visibility.Visible;
            SetHeadline("Updated");
            _progress.Visibility = Visibility.Collapsed;
            _details.Visibility = Visibility.Collapsed;
            _notice.Visibility = Visibility.Collapsed;
            _footer.Visibility = Visibility.Collapsed;
            _pause.Visibility = Visibility.Collapsed;
            _stop.Visibility = Visibility.Collapsed;
            PaintShimmer(false, _theme());
        }

        // Compact mode is wide enough for any label actually shown ("Paused", "Stopped")
        // plus two buttons; below the floor the controls would overlap the text.
        private void SizeCard() {
            // In compact mode the minimum width is capped at MaxWidth, so a small LimitWidth never
            // produces a minimum larger than the maximum.
            _card.MinWidth = Expanded
                ? 0
                : Math.Min(NativeControlMetrics.CompactUpdaterMinWidth, _card.MaxWidth);
            // NaN lets compact mode size to its content, while expanded mode uses a fixed 620 that
            // MaxWidth can still clamp.
            _card.Width = Expanded ? 620 : double.NaN;
        }

        // The expanded headline names the product and turns the state into a phrase;
        // compact mode shows the bare state.
        private void SetHeadline(string state) {
            // The state must be non-empty, because the default case indexes its first character.
            // For example, "Working" becomes "working".
            var normal = state switch {
                "Paused" => "paused model updates",
                "Stopped" => "model updates stopped",
                "Needs attention" => "model updates need attention in chat",
                "Updated" => "model updated",
                _ => char.ToLowerInvariant(state[0]) + state[1..]
            };
            // Expanded mode puts a product-name prefix before the phrase.
            _headline.Text = Expanded ? "Lanlafen AI — " + normal : state;
        }

        private void Reflow(OperationControlView controls) {
            // The layout is skipped when nothing that affects it has changed, so routine refreshes
            // do not move elements between containers.
            if (_layoutExpanded == Expanded && _layoutControls == controls)
                return;
            _layoutExpanded = Expanded;
            _layoutControls = controls;
            // Every container is cleared before any element is added, because WPF rejects adding
            // an element that is still the child of another panel.
            _layout.Children.Clear();
            _headerLayout.Children.Clear();
            _actions.Children.Clear();
            _footerActions.Children.Clear();
            _footerActions.ColumnDefinitions.Clear();
            _footerActions.RowDefinitions.Clear();
            _headerLayout.ColumnDefinitions.Clear();
            _layout.ColumnDefinitions.Clear();
            _layout.RowDefinitions.Clear();

            // The expanded layout has two columns and four rows: the header in row 0, details in
            // row 1, progress in row 2 and the footer in row 3, each spanning both columns.
            if (Expanded) {
                _layout.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
                _layout.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                for (var row = 0; row < 4; row++)
                    _layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
                // The header columns hold the grip, logo, headline and toggle, and only the
                // headline column stretches.
                _headerLayout.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                _headerLayout.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                _headerLayout.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
                _headerLayout.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                PlaceInHeader(_grip, 0);
                PlaceInHeader(_logo, 1);
                PlaceInHeader(_headline, 2);
                PlaceInHeader(_toggle, 3);
                Place(_header, 0, 0, 2);
                _headline.Margin = new(TitleLeftMargin, 0, NativeControlMetrics.IconButtonGap, 0);
                _actions.Margin = new(0, TitleLeftMargin, 0, 0);
                Place(_details, 1, 0, 2);
                Place(_progress, 2, 0, 2);
                _footerActions.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
                _footerActions.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                _footerActions.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                _footerActions.RowDefinitions.Add(new() { Height = GridLength.Auto });
                // In the narrow layout the buttons move to a second row under the notice, which
                // then spans all three columns.
                if (_narrow)
                    _footerActions.RowDefinitions.Add(new() { Height = GridLength.Auto });
                _notice.Margin = _narrow ? new(0, 0, 0, 8) : new(0, 0, 12, 0);
                _notice.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetRow(_notice, 0);
                Grid.SetColumn(_notice, 0);
                Grid.SetColumnSpan(_notice, _narrow ? 3 : 1);
                _footerActions.Children.Add(_notice);
                // Pause and Stop go into the footer only when enabled, so in the expanded view
                // _actions stays empty.
                if (controls.PauseEnabled)
                    PlaceInFooter(_pause, 1);
                if (controls.StopEnabled)
                    PlaceInFooter(_stop, 2);
                Place(_footer, 3, 0, 2);
            } else {
                // The compact layout has one column: the header in row 0 and the notice below it
                // in row 1.
                _layout.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
                // The five header columns hold the grip, logo, headline, the Pause and Stop stack,
                // and the toggle. Only column 2, the headline, stretches, so it takes the space
                // that is left and is trimmed with an ellipsis.
                for (var column = 0; column < 5; column++)
                    _headerLayout.ColumnDefinitions.Add(new() {
                        Width = column == 2 ? new(1, GridUnitType.Star) : GridLength.Auto
                    });
                _layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
                _layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
                _headline.Margin = new(TitleLeftMargin, 0, 0, 0);
                _actions.Margin = new(0);
                _header.Padding = new(0);
                _actions.Children.Add(_pause);
                _actions.Children.Add(_stop);
                PlaceInHeader(_grip, 0);
                PlaceInHeader(_logo, 1);
                PlaceInHeader(_headline, 2);
                PlaceInHeader(_actions, 3);
                PlaceInHeader(_toggle, 4);
                Place(_header, 0, 0);
                _notice.Margin = new(0, 8, 0, 0);
                Place(_notice, 1, 0);
            }
            _headline.VerticalAlignment = VerticalAlignment.Center;
            _logo.VerticalAlignment = VerticalAlignment.Center;
        }

        private void Place(FrameworkElement element, int row, int column, int span = 1) {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            // The span is always set, so an element that had a wider span in an earlier layout
            // does not keep it.
            Grid.SetColumnSpan(element, span);
            _layout.Children.Add(element);
        }

        private void PlaceInHeader(FrameworkElement element, int column) {
            Grid.SetRow(element, 0);
            Grid.SetColumn(element, column);
            // Span 1 is set explicitly because _notice and other elements may carry a span from
            // another grid layout.
            Grid.SetColumnSpan(element, 1);
            _headerLayout.Children.Add(element);
        }

        private void PlaceInFooter(Button button, int column) {
            // Uses row 1 only in the narrow layout, which is the one that adds that second footer
            // row.
            Grid.SetRow(button, _narrow ? 1 : 0);
            Grid.SetColumn(button, column);
            Grid.SetColumnSpan(button, 1);
            _footerActions.Children.Add(button);
        }

        // A one-way sweep across the headline, no reversal.
        private void PaintShimmer(bool active, PaneStripTheme.Palette palette) {
            // Does nothing when neither the active state nor the ink brush instance has changed,
            // so repeated refreshes do not restart the sweep.
            if (_shimmering == active && ReferenceEquals(_shimmerInk, palette.Ink))
                return;
            _shimmerOffset?.BeginAnimation(TranslateTransform.XProperty, null);
            _shimmering = active;
            _shimmerInk = palette.Ink;
            _headline.Foreground = palette.Ink;
            if (!active)
                return;

            // Both palette brushes are assumed to be SolidColorBrush, since the casts throw on any
            // other brush type.
            var dim = ((SolidColorBrush)palette.Ink).Color;
            var sheen = ((SolidColorBrush)palette.Surface).Color;
            // The softened colour is 70% ink and 30% surface. For example, black ink on a white
            // surface gives 0.3 × 255 = 76.5 per channel, which the byte cast truncates to 76.
            var softened = Color.FromRgb(
                (byte)(dim.R * 0.7 + sheen.R * 0.3),
                (byte)(dim.G * 0.7 + sheen.G * 0.3),
                (byte)(dim.B * 0.7 + sheen.B * 0.3));
            _shimmerOffset = new TranslateTransform();
            // Relative coordinates span the headline width, and Repeat tiles the band, so the text
            // is always covered while the gradient moves.
            var gradient = new LinearGradientBrush {
                StartPoint = new(0, 0),
                EndPoint = new(1, 0),
                SpreadMethod = GradientSpreadMethod.Repeat,
                RelativeTransform = _shimmerOffset
            };
            gradient.GradientStops.Add(new(softened, 0));
            gradient.GradientStops.Add(new(dim, 0.45));
            gradient.GradientStops.Add(new(softened, 1));
            _headline.Foreground = gradient;
            // Moving X from -1 to 1 shifts the gradient by two full widths every 1.8 seconds, and
            // the sweep restarts from -1 without reversing.
            _shimmerOffset.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(
                -1, 1, TimeSpan.FromSeconds(1.8)) { RepeatBehavior = RepeatBehavior.Forever });
        }

        // Rebuilding the controls destroys keyboard focus along with the buttons, so
        // focus is handed to the toggle: the view just changed under the user.
        private void Toggle(object sender, RoutedEventArgs e) {
            var focused = _toggle.IsKeyboardFocusWithin;
            // Refresh performs the rebuild, because the change in Expanded no longer matches the
            // cached _layoutExpanded.
            Expanded = !Expanded;
            Refresh();
            if (focused)
                _toggle.Focus();
        }

        // The same active control both pauses and resumes. Every state change refreshes
        // the whole view.
        private void Pause(object sender, RoutedEventArgs e) {
            // Pause does nothing on a stopped guard, while Stop is the handler that resumes it.
            if (_guard.State == AddinRunState.Stopped)
                return;
            // Resuming needs no confirmation, while pausing asks first; if the user declines, the
            // state is left as it was.
            if (_guard.IsPaused)
                _guard.Resume();
            else if (_confirm(OperationControlAction.Pause))
                _guard.Pause();
            Refresh();
        }

        private void Stop(object sender, RoutedEventArgs e) {
            // A stopped operation reaches its safe boundary on its own; there is
            // nothing left for the user to cancel.
            if (_guard.State == AddinRunState.Stopped) {
                // On a stopped guard the Stop button acts as resume, which is the only way this
                // handler releases it.
                _guard.Resume();
                Refresh();
                return;
            }
            // If the user declines, the handler still refreshes so the buttons and focus match the
            // unchanged state.
            if (!_confirm(OperationControlAction.Stop)) {
                Refresh();
                return;
            }

            // The terminate delegate ends the operation, and Refresh then shows whatever state the
            // guard reports.
            _terminate();
            Refresh();
        }
    }
}
