// Stand-in for the Revit host program: one session: the add-ins it started, its ribbon, its idle, and the typed commands.
using System.Reflection;
using System.Runtime.Loader;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AdWindows = Autodesk.Windows;

public sealed class HostSession
{
    private readonly TextWriter _output;
    private readonly List<(AddinRegistration Registration, IExternalApplication Application, UIControlledApplication Controlled)> _started = [];

    public HostSession(TextWriter output)
    {
        _output = output;
        Application = new Application();
        UIApplication = new UIApplication(Application);
        // The host's own view of its ribbon, for listing and pressing buttons.
        _ribbon = new UIControlledApplication(UIApplication, new AddInId(Guid.Empty));
    }

    private readonly UIControlledApplication _ribbon;

    public Application Application { get; }

    public UIApplication UIApplication { get; }

    /// <summary>
    /// Reads the registration and starts each external application in it: loads its assembly,
    /// creates FullClassName and calls OnStartup. Answers the OnStartup results, in order.
    /// </summary>
    public IReadOnlyList<Result> Start(string addinPath)
    {
        var results = new List<Result>();
        foreach (var registration in AddinRegistration.Read(addinPath))
        {
            if (registration.Type != "Application")
            {
                _output.WriteLine($"skipping '{registration.Name}': {registration.Type} registrations are not started");
                continue;
            }
            _output.WriteLine($"starting '{registration.Name}' ({registration.FullClassName}) from {registration.AssemblyPath}");
            var result = StartOne(registration);
            _output.WriteLine($"OnStartup: {result}");
            results.Add(result);
        }
        return results;
    }

    private Result StartOne(AddinRegistration registration)
    {
        IExternalApplication application;
        try
        {
            var assembly = LoadAddinAssembly(registration.AssemblyPath);
            var type = assembly.GetType(registration.FullClassName, throwOnError: true)!;
            application = (IExternalApplication)Activator.CreateInstance(type)!;
        }
        catch (Exception ex)
        {
            _output.WriteLine($"could not load '{registration.Name}': {ex.GetType().Name}: {ex.Message}");
            return Result.Failed;
        }
        var controlled = new UIControlledApplication(UIApplication, new AddInId(registration.AddInId));
        _started.Add((registration, application, controlled));
        try
        {
            return application.OnStartup(controlled);
        }
        catch (Exception ex)
        {
            // The host reports an add-in that throws from OnStartup and goes on without it.
            _output.WriteLine($"OnStartup threw {ex.GetType().Name}: {ex.Message}");
            return Result.Failed;
        }
    }

    private static readonly HashSet<string> ResolvedFrom = new(StringComparer.Ordinal);

    /// <summary>
    /// Loads an add-in assembly into the host's context, its dependencies from its own folder
    /// (by its .deps.json, else by file name), the host's own assemblies shared.
    /// </summary>
    private static Assembly LoadAddinAssembly(string path)
    {
        var name = AssemblyName.GetAssemblyName(path);
        // One resolver per add-in assembly, added the first time it is loaded.
        if (ResolvedFrom.Add(Path.GetFullPath(path)))
        {
            var resolver = new AssemblyDependencyResolver(path);
            var folder = Path.GetDirectoryName(path)!;
            AssemblyLoadContext.Default.Resolving += (context, wanted) =>
            {
                var candidate = resolver.ResolveAssemblyToPath(wanted) ?? Path.Combine(folder, wanted.Name + ".dll");
                return File.Exists(candidate) ? context.LoadFromAssemblyPath(candidate) : null;
            };
        }
        return AssemblyLoadContext.Default.Assemblies.FirstOrDefault(loaded => AssemblyName.ReferenceMatchesDefinition(name, loaded.GetName()))
            ?? AssemblyLoadContext.Default.LoadFromAssemblyPath(path);
    }

    /// <summary>Runs one typed command; false once the session has quit.</summary>
    public bool Run(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0)
        {
            return true;
        }
        var verb = words[0].ToLowerInvariant();
        var rest = words[1..];
        switch (verb)
        {
            case "quit":
            case "exit":
                Quit();
                return false;
            case "press":
                Press(string.Join(' ', rest));
                return true;
            case "idle":
                Idle();
                return true;
            case "answer":
                Answer(string.Join(' ', rest));
                return true;
            case "buttons":
            case "ribbon":
                ListRibbon();
                return true;
            case "help":
                _output.WriteLine("commands: new | open <path> | save [path] | list | press <button> | answer <button> | idle | ribbon | quit");
                return true;
        }
        if (!DocumentCommands.TryRun(UIApplication, verb, rest, _output))
        {
            _output.WriteLine($"unknown command '{words[0]}' (help lists them)");
        }
        return true;
    }

    /// <summary>
    /// Presses a ribbon push button by its name or its text, also one inside a split button or a radio button
    /// group: runs its command class, as the host does. A button of a disabled item or panel cannot be pressed.
    /// </summary>
    public Result? Press(string button)
    {
        var found = PushButtons().FirstOrDefault(candidate =>
            string.Equals(candidate.Button.Name, button, StringComparison.OrdinalIgnoreCase)
            || string.Equals(candidate.Button.ItemText?.ReplaceLineEndings(" "), button, StringComparison.OrdinalIgnoreCase));
        if (found.Button is null)
        {
            _output.WriteLine($"no ribbon button '{button}' (ribbon lists them)");
            return null;
        }
        var (panel, container, push) = found;
        if (!panel.Enabled || container?.Enabled == false || !push.Enabled)
        {
            _output.WriteLine($"'{push.Name}' is disabled{(panel.Enabled ? string.Empty : $" (panel '{panel.Name}' is disabled)")}");
            return null;
        }
        // A click on a group's button makes it the current one; a synchronized split button shows the last pressed.
        if (container is RadioButtonGroup group && push is ToggleButton toggle)
        {
            group.Current = toggle;
        }
        else if (container is SplitButton split && split.IsSynchronizedWithCurrentItem)
        {
            split.CurrentButton = push;
        }
        var message = string.Empty;
        Result result;
        try
        {
            var command = (IExternalCommand)Activator.CreateInstance(LoadAddinAssembly(push.AssemblyName).GetType(push.ClassName, throwOnError: true)!)!;
            result = command.Execute(new ExternalCommandData(UIApplication), ref message, new ElementSet());
        }
        catch (Exception ex)
        {
            _output.WriteLine($"'{push.Name}' threw {ex.GetType().Name}: {ex.Message}");
            return Result.Failed;
        }
        _output.WriteLine(message.Length == 0 ? $"{push.Name}: {result}" : $"{push.Name}: {result} ({message})");
        return result;
    }

    /// <summary>Queues the button (Yes, No, Ok, Cancel, Retry, Close, CommandLink1…) the next task dialog is answered with.</summary>
    public void Answer(string button)
    {
        if (!Enum.TryParse<TaskDialogResult>(button, ignoreCase: true, out var answer) || answer == TaskDialogResult.None
            || !Enum.IsDefined(answer))
        {
            _output.WriteLine($"no dialog button '{button}' (one of: {string.Join(", ", Enum.GetNames<TaskDialogResult>().Skip(1))})");
            return;
        }
        TaskDialog.QueueAnswer(answer);
        _output.WriteLine($"the next dialog is answered {answer}");
    }

    /// <summary>The host going idle: the external events raised since the last idle run, then Idling.</summary>
    public void Idle()
    {
        var ran = ExternalEvent.RunPending(UIApplication, (name, ex) =>
            _output.WriteLine($"external event '{name}' threw {ex.GetType().Name}: {ex.Message}"));
        foreach (var name in ran)
        {
            _output.WriteLine($"ran external event '{name}'");
        }
        UIApplication.RaiseIdling();
        _output.WriteLine("idle");
    }

    public void ListRibbon()
    {
        foreach (var tab in AdWindows.ComponentManager.Ribbon.Tabs)
        {
            _output.WriteLine($"tab '{tab.Title}'");
            foreach (var panel in PanelsOf(tab.Title))
            {
                _output.WriteLine($"  panel '{panel.Name}'");
                foreach (var item in panel.GetItems())
                {
                    var text = item.ItemText?.ReplaceLineEndings(" ");
                    var state = (item.Enabled ? "enabled" : "disabled") + (item.Visible ? string.Empty : ", hidden");
                    var kind = item is PushButton push ? $"button -> {push.ClassName}" : item.ItemType.ToString();
                    _output.WriteLine($"    {item.Name} \"{text}\" ({state}) {kind}");
                    foreach (var inner in InnerButtons(item))
                    {
                        var innerState = (inner.Enabled ? "enabled" : "disabled") + (IsCurrent(item, inner) ? ", current" : string.Empty);
                        _output.WriteLine($"      {inner.Name} \"{inner.ItemText?.ReplaceLineEndings(" ")}\" ({innerState}) button -> {inner.ClassName}");
                    }
                }
            }
        }
        foreach (var pane in UIApplication.RegisteredPanes)
        {
            _output.WriteLine($"pane '{pane.GetTitle()}' {pane.Id.Guid} ({(pane.IsShown() ? "shown" : "hidden")})");
        }
    }

    /// <summary>Shuts the session down: OnShutdown for each started application, in reverse start order.</summary>
    public void Quit()
    {
        for (var index = _started.Count - 1; index >= 0; index--)
        {
            var (registration, application, controlled) = _started[index];
            try
            {
                _output.WriteLine($"OnShutdown '{registration.Name}': {application.OnShutdown(controlled)}");
            }
            catch (Exception ex)
            {
                _output.WriteLine($"OnShutdown '{registration.Name}' threw {ex.GetType().Name}: {ex.Message}");
            }
        }
        _started.Clear();
    }

    /// <summary>Every push button on the ribbon with its panel and the split button or group holding it (null when on the panel).</summary>
    private IEnumerable<(Autodesk.Revit.UI.RibbonPanel Panel, RibbonItem? Container, PushButton Button)> PushButtons() =>
        AdWindows.ComponentManager.Ribbon.Tabs
            .SelectMany(tab => PanelsOf(tab.Title))
            .SelectMany(panel => panel.GetItems().SelectMany(item => item is PushButton push
                ? [(panel, (RibbonItem?)null, push)]
                : InnerButtons(item).Select(inner => (panel, (RibbonItem?)item, inner))));

    private static IEnumerable<PushButton> InnerButtons(RibbonItem item) => item switch
    {
        SplitButton split => split.GetItems(),
        RadioButtonGroup group => group.GetItems(),
        _ => [],
    };

    private static bool IsCurrent(RibbonItem container, PushButton button) => container switch
    {
        SplitButton split => split.CurrentButton == button,
        RadioButtonGroup group => group.Current == button,
        _ => false,
    };

    private IEnumerable<Autodesk.Revit.UI.RibbonPanel> PanelsOf(string tab) =>
        _ribbon.GetRibbonPanels(tab);
}
