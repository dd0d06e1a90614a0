/*
 * Builds the loader's ribbon tab of push buttons and a Pace combo box, and routes button clicks to
 * commands that the addin binds later. The constructor creates the panels in order and registers
 * each button with its initial state and glyphs, so Apply can restyle it and Unbind can restore
 * it. Update, ShowWorking and Unbind change button state after that, and each of the first two
 * rechecks the Revit theme so the glyphs follow light or dark. Execute passes a click to the bound
 * command, or shows a notice when nothing is bound. The Pace selector is added through the Revit
 * API and then regrouped in the Autodesk.Windows ribbon tree under a "Pace" label, and a
 * reentrancy flag keeps selections made in code from being treated as user changes.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAddin.Core;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using AutodeskWindows = Autodesk.Windows;

namespace RevitAddin.Loader;

/// <summary>
/// Resident Lanlafen AI controls. These stay with the loader so pending work,
/// maintenance, feedback, and support do not depend on the addin answering.
/// </summary>
public sealed class LoaderRibbon : IRibbonHost
{
    /// <summary>
    /// ArrangeUpdatePace finds the tab and panel in the Autodesk.Windows ribbon by these titles, so
    /// renaming TabName or ProjectUpdatesPanelName also changes that lookup.
    /// </summary>
    public const string TabName = "Lanlafen AI";
    public const string PanelName = "Assistant";
    public const string ProjectUpdatesPanelName = "Revit Project Updates";
    public const string HelpPanelName = "Help";

    /// <summary>
    /// Execute shows this notice for any button that has no bound command.
    /// </summary>
    const string Updating = "Lanlafen AI is updating. Try again in a moment.";

    /// <summary>
    /// Visibility is not part of the state; Apply takes it as a separate argument.
    /// </summary>
    sealed record ButtonState(string Text, string ToolTip, bool Enabled);
    sealed record Glyphs(ImageSource Large, ImageSource Small);

    /// <summary>
    /// Buttons in this set are presented with stacked: true, which can change the text
    /// AddinRibbonPresentation returns for them.
    /// </summary>
    readonly HashSet<PushButton> _stackedButtons = [];
    readonly Dictionary<RibbonButton, PushButton> _buttons = [];
    /// <summary>
    /// Unbind restores these states, and RegisterButton reads them, so each button's entry must
    /// exist before it is registered.
    /// </summary>
    readonly Dictionary<RibbonButton, ButtonState> _initialStates = [];
    readonly Dictionary<RibbonButton, Glyphs> _ownGlyphs = [];
    /// <summary>
    /// Buttons in this set show _workingGlyphs instead of their own glyphs.
    /// </summary>
    readonly HashSet<RibbonButton> _working = [];
    readonly Dictionary<RibbonButton, IExternalCommand> _bound = [];

    /// <summary>
    /// The working glyph pair is shared by every button and is rebuilt when the theme flips.
    /// </summary>
    Glyphs _workingGlyphs;
    bool _lightTheme;
    readonly bool _development;

    const string PaceToolTip = "Choose the pace of changes Lanlafen AI makes in Revit.";

    ComboBox? _updatePace;
    AutodeskWindows.RibbonRowPanel? _updatePaceLayout;
    /// <summary>
    /// Keys are pace names from UpdatePaceOptions, not display labels, and are compared ordinally.
    /// </summary>
    readonly Dictionary<string, ComboBoxMember> _updatePaceMembers = new(StringComparer.Ordinal);
    Func<string, bool>? _tryChangeUpdatePace;
    /// <summary>
    /// AddUpdatePace looks up this name in _updatePaceMembers, so it must be one of the offered
    /// choices or that lookup throws.
    /// </summary>
    string _selectedUpdatePace = "Balanced";
    /// <summary>
    /// Set while code assigns the combo's Current, so UpdatePaceChanged can ignore the event that
    /// assignment raises.
    /// </summary>
    bool _settingUpdatePace;
    AutodeskWindows.RibbonCombo? _updatePaceRibbonCombo;

    public LoaderRibbon(UIControlledApplication application)
    {
        ArgumentNullException.ThrowIfNull(application);
        // The development flag affects only how the Cowork button is presented.
        _development = AddinRuntime.Current == AddinRuntime.Variant.Development;
        _lightTheme = RevitUiThemeQuery.IsLight();
        _workingGlyphs = WorkingGlyphs(_lightTheme);

        // If Revit rejects the tab with its ArgumentException, for example because the name is
        // already in use, the panels below are still added to the tab of that name.
        try { application.CreateRibbonTab(TabName); }
        catch (Autodesk.Revit.Exceptions.ArgumentException) { }

        var panel = application.CreateRibbonPanel(TabName, PanelName);
        // Every button's command class is resolved from the loader's assembly, so each command
        // type has to live there.
        var assemblyPath = typeof(LoaderApp).Assembly.Location;

        // This glyph lambda reads _lightTheme, and RefreshThemeGlyphs rebuilds only the Cowork
        // glyphs when the theme changes.
        Add(panel, assemblyPath,
            RibbonButton.Cowork, "FennoRaOpenPanel",
            typeof(CoworkButtonCommand), new ButtonState("Open\nLanlafen AI", "Opens the Lanlafen AI panel.", true),
            size => RibbonIcon.Cowork(size, _lightTheme));

        // Only Cowork and DeleteViews start enabled; the other buttons stay disabled until Update
        // enables them.
        Add(panel, assemblyPath,
            RibbonButton.AddFamilyLibrary, "FennoRaAddFamilyLibrary",
            typeof(AddFamilyLibraryButtonCommand), new ButtonState("Add Family\nLibrary", "Add a folder of Revit families to the libraries Lanlafen AI loads families from.", false),
            RibbonIcon.AddLibrary);

        panel.AddSeparator();
        AddProjectMaintenanceStack(panel, assemblyPath);

        var updatesPanel = application.CreateRibbonPanel(TabName, ProjectUpdatesPanelName);
        Add(updatesPanel, assemblyPath,
            RibbonButton.Pause, "FennoRaPause", typeof(PauseButtonCommand),
            new ButtonState("Pause", "Pause Revit updates.", false), RibbonIcon.Pause);
        Add(updatesPanel, assemblyPath,
            RibbonButton.Terminate, "FennoRaTerminate", typeof(TerminateButtonCommand),
            new ButtonState("Stop", "Stop Revit updates.", false), RibbonIcon.Stop);
        // The Pace selector is added after Pause and Stop, and ArrangeUpdatePace then finds this
        // panel in the live ribbon.
        AddUpdatePace(updatesPanel);

        var helpPanel = application.CreateRibbonPanel(TabName, HelpPanelName);
        Add(helpPanel, assemblyPath,
            RibbonButton.ProductTour, "FennoRaProductTour", typeof(ProductTourButtonCommand),
            new ButtonState("Walkthrough", "Opens the Lanlafen AI walkthrough in the Lanlafen AI pane.", false), RibbonIcon.ProductTour);
        // Support links share one stable command stack so adding a third link
        // cannot change the second row after users have learned its place.
        helpPanel.AddSlideOut();
        AddHelpSupportStack(helpPanel, assemblyPath);

        // Current is set only after every panel is built; if the constructor throws, it keeps its
        // earlier value.
        Current = this;
    }

    /// <summary>
    /// Maintenance commands that belong to the project, not to the current
    /// session: they share one stacked row so they cannot be mistaken for
    /// [Lanlafen AI]'s own housekeeping.
    /// </summary>
    void AddProjectMaintenanceStack(RibbonPanel panel, string assemblyPath)
    {
        // Both buttons are built as data first because AddStackedItems creates them together.
        var disconnect = CreateButtonData(
            assemblyPath, RibbonButton.Disconnect, "FennoRaDisconnect", typeof(DisconnectButtonCommand),
            new ButtonState("Disconnect Project", "Disconnect this project from Lanlafen AI. Save the project to keep it disconnected.", false),
            RibbonIcon.Disconnect);
        var deleteViews = CreateButtonData(
            assemblyPath, RibbonButton.DeleteViews, "FennoRaDeleteViews", typeof(DeleteViewsButtonCommand),
            new ButtonState("Delete AI Views", "Delete all views provisioned by Lanlafen AI.", true),
            RibbonIcon.Delete);

        // AddStackedItems returns the items in argument order, so stack[0] is Disconnect and
        // stack[1] is DeleteViews.
        var stack = panel.AddStackedItems(disconnect, deleteViews);
        // Registering with stacked: true makes Apply present the button again as stacked,
        // replacing the unstacked text CreateButtonData used.
        RegisterButton(RibbonButton.Disconnect, stack[0], stacked: true);
        RegisterButton(RibbonButton.DeleteViews, stack[1], stacked: true);
    }
    void AddHelpSupportStack(RibbonPanel panel, string assemblyPath)
    {
        var about = CreateButtonData(
            assemblyPath, RibbonButton.About, "FennoRaAbout", typeof(AboutButtonCommand),
            new ButtonState("About", "Show which Lanlafen AI build is running.", false),
            RibbonIcon.About);
        var feedback = CreateButtonData(
            assemblyPath, RibbonButton.Feedback, "FennoRaFeedback", typeof(FeedbackButtonCommand),
            new ButtonState("Send Feedback", "Tell the Lanlafen AI team what went wrong or what you need.", false),
            RibbonIcon.Feedback);

        IList<RibbonItem> stack = panel.AddStackedItems(about, feedback);
        RegisterButton(RibbonButton.About, stack[0], stacked: true);
        RegisterButton(RibbonButton.Feedback, stack[1], stacked: true);
    }

    void Add(RibbonPanel panel, string assemblyPath, RibbonButton button, string name,
             Type command, ButtonState initial, Func<double, ImageSource> glyph)
    {
        var data = CreateButtonData(assemblyPath, button, name, command, initial, glyph);
        RegisterButton(button, panel.AddItem(data));
    }

    PushButtonData CreateButtonData(string assemblyPath, RibbonButton button, string name,
                                    Type command, ButtonState initial, Func<double, ImageSource> glyph)
    {
        // The glyph function is called twice: 32 for the large image and 16 for the small one.
        var images = new Glyphs(glyph(32), glyph(16));
        // Stores the initial state before any button exists, because RegisterButton reads it right
        // after.
        _initialStates[button] = initial;
        _ownGlyphs[button] = images;

        var (text, toolTip) = Present(button, initial, stacked: false);

        return new PushButtonData(name, text, assemblyPath, command.FullName!)
        {
            ToolTip = toolTip,
            LargeImage = images.Large,
            Image = images.Small
        };
    }

    void RegisterButton(RibbonButton button, RibbonItem item, bool stacked = false)
    {
        // Any item that is not a PushButton causes a throw, so a half-built ribbon never gets
        // registered.
        var pushButton = item as PushButton
                         ?? throw new InvalidOperationException($"Revit did not create the '{button}' ribbon button.");
        _buttons[button] = pushButton;
        if (stacked)
            _stackedButtons.Add(pushButton);
        // The initial state is applied here again because only now is it known whether the button
        // is stacked.
        Apply(button, _initialStates[button], visible: true);
    }

    void Apply(RibbonButton button, ButtonState state, bool visible)
    {
        var push = _buttons[button];
        var (text, toolTip) = Present(button, state, stacked: _stackedButtons.Contains(push));
        // Apply writes only the properties that differ (text and tooltip compared ordinally), so
        // repeated updates with the same values touch nothing.
        if (!string.Equals(push.ItemText, text, StringComparison.Ordinal))
            push.ItemText = text;
        if (!string.Equals(push.ToolTip, toolTip, StringComparison.Ordinal))
            push.ToolTip = toolTip;
        if (push.Enabled != state.Enabled)
            push.Enabled = state.Enabled;
        if (push.Visible != visible)
            push.Visible = visible;
    }

    (string Text, string ToolTip) Present(RibbonButton button, ButtonState state, bool stacked) =>
        AddinRibbonPresentation.ForButton(state.Text, state.ToolTip, stacked,
            development: _development && button == RibbonButton.Cowork);

    /// <summary>
    /// The addin registers its command for a button. The loader owns the
    /// command and wires button states to it; an unbound button opens a
    /// short notice.
    /// </summary>
    public static LoaderRibbon? Current { get; private set; }

    /// <summary>
    /// A later Bind for the same button replaces the earlier command; the button's look does not
    /// change here.
    /// </summary>
    public void Bind(RibbonButton button, IExternalCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        _bound[button] = command;
    }

    public void Update(RibbonButton button, string text, string toolTip, bool enabled, bool visible)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(toolTip);
        // The theme is rechecked before the state is applied, so a theme switch repaints every
        // glyph on the next update.
        RefreshThemeGlyphs();
        Apply(button, new ButtonState(text, toolTip, enabled), visible);
    }

    /// <summary>
    /// Shows or restores that command's own glyph. A per-button signal, so
    /// overlapping jobs cannot restore each other's glyphs.
    /// </summary>
    public void ShowWorking(RibbonButton button, bool working)
    {
        RefreshThemeGlyphs();
        // The working flag is a set, not a counter. Two ShowWorking(Pause, true) calls followed by
        // one ShowWorking(Pause, false) bring Pause's own glyph back.
        if (_working.Contains(button) == working)
            return;

        if (working)
            _working.Add(button);
        else
            _working.Remove(button);

        PaintGlyph(button);
    }

    void PaintGlyph(RibbonButton button)
    {
        // A working button shows the shared working glyph; otherwise it shows the glyph stored for
        // it.
        var glyphs = _working.Contains(button) ? _workingGlyphs : _ownGlyphs[button];
        var push = _buttons[button];
        push.LargeImage = glyphs.Large;
        push.Image = glyphs.Small;
    }

    void RefreshThemeGlyphs()
    {
        var light = RevitUiThemeQuery.IsLight();
        // When the theme is unchanged, nothing is rebuilt or repainted.
        if (_lightTheme == light)
            return;

        _lightTheme = light;
        _workingGlyphs = WorkingGlyphs(light);
        // These glyphs redraw themselves whenever the host's colors change,
        // so only Lanlafen AI's own glyphs follow the theme here.
        _ownGlyphs[RibbonButton.Cowork] = new Glyphs(
            RibbonIcon.Cowork(32, light), RibbonIcon.Cowork(16, light));
        // Every button is repainted, and buttons still in _working keep the newly themed working
        // glyph.
        foreach (var button in _buttons.Keys)
            PaintGlyph(button);
    }

    static Glyphs WorkingGlyphs(bool light) =>
        new(RibbonIcon.Working(32, light), RibbonIcon.Working(16, light));

    /// <summary>
    /// Clears every command, hides the Pace selector, and returns each button to its initial state,
    /// visible and with its own glyph; after this, Execute shows the updating notice.
    /// </summary>
    public void Unbind()
    {
        _bound.Clear();
        UnbindUpdatePace();
        foreach (var (button, state) in _initialStates)
        {
            Apply(button, state, visible: true);
            ShowWorking(button, working: false);
        }
    }

    /// <summary>
    /// A click on an unbound button shows the notice and returns Cancelled; otherwise the bound
    /// command's result is returned unchanged.
    /// </summary>
    public Result Execute(RibbonButton button, ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!_bound.TryGetValue(button, out var command))
        {
            TaskDialog.Show(TabName, Updating);
            return Result.Cancelled;
        }
        return command.Execute(commandData, ref message, elements);
    }

    void AddUpdatePace(RibbonPanel panel)
    {
        _updatePace = panel.AddItem(new ComboBoxData("FennoRaUpdatePace")) as ComboBox
                     ?? throw new InvalidOperationException("Revit did not create the Pace selector.");
        _updatePace.ToolTip = PaceToolTip;
        // Each offered pace name becomes a member with the display label from
        // UpdatePaceOptions.Label; a repeated name would throw at the dictionary Add.
        foreach (var name in UpdatePaceOptions.ChoicesWhen(UpdatePaceOptions.ChatOnlyOffered()))
        {
            AddUpdatePaceMember(name);
        }
        // The initial selection is set before CurrentChanged is subscribed, so it does not reach
        // UpdatePaceChanged.
        _updatePace.Current = _updatePaceMembers[_selectedUpdatePace];
        // The selector stays disabled and hidden until BindUpdatePace.
        _updatePace.Enabled = false;
        _updatePace.Visible = false;
        _updatePace.CurrentChanged += UpdatePaceChanged;
        // Arranging has to come after AddItem, because it moves the combo that Revit just placed
        // in the Autodesk.Windows tree.
        ArrangeUpdatePace();
    }

    void AddUpdatePaceMember(string name)
    {
        var member = _updatePace!.AddItem(
            new ComboBoxMemberData(name, UpdatePaceOptions.Label(name)));
        _updatePaceMembers.Add(name, member);
    }

    public void BindUpdatePace(string selected, bool visible, Func<string, bool> tryChange)
    {
        ArgumentNullException.ThrowIfNull(tryChange);
        // An unknown name throws before any state changes.
        if (!_updatePaceMembers.ContainsKey(selected))
        {
            throw new ArgumentOutOfRangeException(nameof(selected), selected, "Unknown update pace.");
        }
        _selectedUpdatePace = selected;
        // The selection is set while the guard flag is on, so it does not call the new tryChange
        // callback.
        SetUpdatePaceSelection();
        _tryChangeUpdatePace = tryChange;
        _updatePace!.Visible = visible;
        // The combo now sits inside _updatePaceLayout, so the wrapper's visibility has to be
        // toggled as well.
        _updatePaceLayout!.IsVisible = visible;
        // The selector is enabled even when it is bound as hidden.
        _updatePace.Enabled = true;
    }

    void UpdatePaceChanged(object? sender, Autodesk.Revit.UI.Events.ComboBoxCurrentChangedEventArgs args)
    {
        // Ignores the events raised by SetUpdatePaceSelection's own assignment.
        if (_settingUpdatePace)
            return;

        var selected = _updatePace!.Current.Name;
        try
        {
            // A null callback, a false result or an exception leaves _selectedUpdatePace
            // unchanged. For example, if the user picks a pace and tryChange returns false, the
            // finally block switches the combo back to the previous pace.
            if (_tryChangeUpdatePace?.Invoke(selected) == true)
                _selectedUpdatePace = selected;
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Could not change the Revit update pace");
            TaskDialog.Show(TabName,
                "Could not change Pace. The previous choice remains active.\n\n" + exception.Message);
        }
        finally
        {
            SetUpdatePaceSelection();
        }
    }

    void SetUpdatePaceSelection()
    {
        _settingUpdatePace = true;
        try
        {
            // Current is assigned only when it differs, which avoids raising a change event for no
            // reason.
            if (_updatePace!.Current.Name != _selectedUpdatePace)
                _updatePace.Current = _updatePaceMembers[_selectedUpdatePace];
        }
        finally
        {
            _settingUpdatePace = false;
        }
    }

    void UnbindUpdatePace()
    {
        _tryChangeUpdatePace = null;
        _updatePace!.Enabled = false;
        _updatePace.Visible = false;
        _updatePaceLayout!.IsVisible = false;
    }

    void ArrangeUpdatePace()
    {
        // Single throws if the tab or the panel is missing or duplicated, and a null slot throws
        // below, so a failed arrangement stops construction.
        var (items, index, updatePace) = FindUpdatePaceSlot(
            Autodesk.Windows.ComponentManager.Ribbon.Tabs
                .Single(tab => tab.Title == TabName).Panels
                .Single(panel => panel.Source.Title == ProjectUpdatesPanelName).Source.Items)
            ?? throw new InvalidOperationException("Could not arrange the Pace selector in Revit's ribbon.");
        _updatePaceRibbonCombo = updatePace;
        // The same width goes to every width property so the collapsed box and its drop-down line
        // up.
        var selectorWidth = UpdatePaceOptions.SelectorWidth(UpdatePaceOptions.ChatOnlyOffered());
        updatePace.Width = selectorWidth;
        updatePace.MinWidth = selectorWidth;
        updatePace.ResizableBoxWidth = selectorWidth;
        updatePace.DropDownWidth = selectorWidth;
        // Revit grows only the selected strip to fit "Back on track, offer
        // improvements". Match it explicitly in the collapsed presenter and
        // every drop-down member so the hidden option does not overflow.
        updatePace.Height = 24;
        updatePace.MinHeight = 24;
        updatePace.MaxHeight = 24;
        updatePace.ToolTip = NewPaceToolTip();
        // Each member's tooltip is found by turning its display label back into a pace name with
        // NameOfLabel.
        foreach (var member in updatePace.Items.Cast<AutodeskWindows.RibbonItem>())
            member.ToolTip = UpdatePaceOptions.ToolTip(
                UpdatePaceOptions.NameOfLabel(member.Text));
        // The binding lets the drop-down item template show each member's own tooltip.
        updatePace.ItemTemplateToolTipBinding = new System.Windows.Data.Binding(
            nameof(AutodeskWindows.RibbonItem.ToolTip));

        // The inner row stacks the combo over a row break and a "Pace" label of the same width.
        var layout = new AutodeskWindows.RibbonRowPanel();
        // The combo is removed from its slot and the wrapper is inserted at the same index, so it
        // keeps its place after Pause and Stop.
        items.RemoveAt(index);
        layout.Items.Add(updatePace);
        layout.Items.Add(new AutodeskWindows.RibbonRowBreak());
        layout.Items.Add(new AutodeskWindows.RibbonLabel
        {
            Text = "Pace",
            ShowText = true,
            ShowImage = false,
            Width = selectorWidth
        });
        // The wrapper starts hidden to match the hidden combo; BindUpdatePace shows both together.
        _updatePaceLayout = new AutodeskWindows.RibbonRowPanel
        {
            Id = "FennoRaUpdatePaceLayout",
            IsVisible = false
        };
        // Empty labels 8 wide add padding on both sides of the selector.
        _updatePaceLayout.Items.Add(new AutodeskWindows.RibbonLabel { Width = 8 });
        _updatePaceLayout.Items.Add(layout);
        _updatePaceLayout.Items.Add(new AutodeskWindows.RibbonLabel { Width = 8 });
        items.Insert(index, _updatePaceLayout);
    }
    static AutodeskWindows.RibbonToolTip NewPaceToolTip() => new() { Title = "Pace", Content = PaceToolTip };

    static (AutodeskWindows.RibbonItemCollection Items, int Index, AutodeskWindows.RibbonCombo Selector)? FindUpdatePaceSlot(AutodeskWindows.RibbonItemCollection items)
    {
        // Depth-first search into row panels. It returns the first match together with the
        // collection that holds it, so the caller can replace the match in place.
        for (var index = 0; index < items.Count; index++)
        {
            var item = items[index];
            // Both the bare name and any id ending in "%FennoRaUpdatePace" are accepted.
            if (item is AutodeskWindows.RibbonCombo combo && IsUpdatePaceId(combo.Id))
                return (items, index, combo);

            if (item is AutodeskWindows.RibbonRowPanel panel)
            {
                var nested = FindUpdatePaceSlot(panel.Items);
                if (nested is not null)
                    return nested;
            }
        }
        return null;
    }

    /// <summary>
    /// Ordinal comparison; an exact id or any id with that suffix after a percent sign counts as
    /// the selector.
    /// </summary>
    static bool IsUpdatePaceId(string id) =>
        id == "FennoRaUpdatePace" || id.EndsWith("%FennoRaUpdatePace", StringComparison.Ordinal);
}
