/*
 * Validates every required callback before building anything, so a null one throws
 * ArgumentNullException while no element has been touched; only the attention source may be null.
 * It then parents the fixed elements and sets their static look before the first sizing and draw.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using RevitAddin.Core;

namespace RevitAddin {
    /// <summary>
    /// The strip's full constructor (the short one hands it <see cref="PaneStripTheme.Current"/>):
    /// it keeps the collaborators, joins the fixed parts of the tree that Reflow rearranges, wires the
    /// three buttons and draws the first state.
    /// </summary>
    public sealed partial class OperationControlStrip {
        internal OperationControlStrip(
            OperationGuard guard,
            Func<int> pendingCount,
            Action terminate,
            Func<OperationControlAction, bool> confirm,
            Func<bool> updateInProgress,
            Func<string?>? attention,
            Func<PaneStripTheme.Palette> theme) {
            _guard = guard ?? throw new ArgumentNullException(nameof(guard));
            _pendingCount = pendingCount ?? throw new ArgumentNullException(nameof(pendingCount));
            _terminate = terminate ?? throw new ArgumentNullException(nameof(terminate));
            _confirm = confirm ?? throw new ArgumentNullException(nameof(confirm));
            _updateInProgress = updateInProgress ?? throw new ArgumentNullException(nameof(updateInProgress));
            // A null attention source is replaced by one that returns null, so _attention itself
            // is never null.
            _attention = attention ?? (() => null);
            _theme = theme ?? throw new ArgumentNullException(nameof(theme));

            // Fixed parents; Reflow only moves children between the layout grids.
            _header.Child = _headerLayout;
            _header.Cursor = Cursors.SizeAll;
            _footer.Child = _footerActions;
            _details.Children.Add(_phase);
            _details.Children.Add(_pending);
            // The bar runs indeterminate because it shows activity, not a measured fraction.
            _progress.IsIndeterminate = true;
            _progress.Height = 4;
            _progress.Margin = new Thickness(0, 8, 0, 8);
            _notice.Text = "Revit is busy applying the model; Pause or Stop takes effect at the next safe point.";
            _notice.TextWrapping = TextWrapping.Wrap;
            // The logo is a square whose side is one and a half times the control font size; a
            // 12-unit font gives 18 by 18.
            _logo.Width = NativeControlMetrics.ControlFontSize * 1.5;
            _logo.Height = _logo.Width;
            _actions.Orientation = Orientation.Horizontal;
            _card.Child = _layout;
            _root.Children.Add(_card);
            // The two buttons get automation names here, so assistive tools can name them.
            AutomationProperties.SetName(_pause, "Pause model updates");
            AutomationProperties.SetName(_stop, "Stop model updates");

            _toggle.Click += Toggle;
            _pause.Click += Pause;
            _stop.Click += Stop;
            // Sizing and the first Refresh come last, after every element is parented and every
            // handler attached, so the first draw sees the complete tree.
            SizeCard();
            Refresh();
        }
    }
}
