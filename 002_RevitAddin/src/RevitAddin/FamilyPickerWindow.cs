using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;
using Grid = System.Windows.Controls.Grid;

namespace RevitAddin;

/// <summary>
/// The modal family-type picker the agent's pick request opens over Revit's window: one row per
/// candidate with its preview, OK on the selected row. The open dialog is registered in the pick
/// registry under the request id so a cancel_prompt can close it.
/// </summary>
internal sealed class FamilyPickerWindow : Window
{
    private const int PreviewSize = 48;
    private readonly ListBox _list = new();

    private FamilyPickerWindow(Document document, IReadOnlyList<FamilyTypeItem> candidates, string? family, string title)
    {
        Title = family is null ? title : title + " (" + family + ")";
        Width = 420;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        FamilyTypePreview.Prewarm(document, candidates.Select(candidate => candidate.Id), PreviewSize);
        foreach (FamilyTypeItem candidate in candidates)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2) };
            if (FamilyTypePreview.Cached(candidate.Id, PreviewSize) is { } preview)
                row.Children.Add(new System.Windows.Controls.Image { Source = preview, Width = PreviewSize, Height = PreviewSize, Margin = new Thickness(0, 0, 8, 0) });
            row.Children.Add(new TextBlock { Text = candidate.Name, VerticalAlignment = VerticalAlignment.Center });
            _list.Items.Add(new ListBoxItem { Content = row, Tag = candidate });
        }
        _list.MouseDoubleClick += (_, _) => Accept();

        var ok = new Button { Content = "OK", IsDefault = true, Width = 80, Margin = new Thickness(4) };
        ok.Click += (_, _) => Accept();
        var cancel = new Button { Content = "Cancel", IsCancel = true, Width = 80, Margin = new Thickness(4) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);

        var layout = new Grid { Margin = new Thickness(8) };
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(buttons, 1);
        layout.Children.Add(_list);
        layout.Children.Add(buttons);
        Content = layout;
        Background = SystemColors.WindowBrush;
    }

    private FamilyTypeItem? Picked { get; set; }

    private void Accept()
    {
        if ((_list.SelectedItem as ListBoxItem)?.Tag is not FamilyTypeItem picked)
            return;
        Picked = picked;
        DialogResult = true;
    }

    /// <summary>
    /// Shows the picker and returns the chosen type; null when the user cancels, or when the
    /// prompt was cancelled before the dialog could open.
    /// </summary>
    internal static FamilyTypeItem? Pick(
        ClosablePicks picks,
        string promptId,
        Document document,
        IReadOnlyList<FamilyTypeItem> candidates,
        string? family,
        string title,
        IntPtr owner,
        ILogger log)
    {
        var window = new FamilyPickerWindow(document, candidates, family, title);
        if (owner != IntPtr.Zero)
            new WindowInteropHelper(window) { Owner = owner };
        // A cancel that arrived first refuses the open; the dialog is then never shown.
        if (!picks.TryOpen(promptId, () => window.Dispatcher.Invoke(window.Close)))
        {
            log.Information("[family] pick {Id} was cancelled before its dialog opened", promptId);
            return null;
        }
        return window.ShowDialog() == true ? window.Picked : null;
    }
}
