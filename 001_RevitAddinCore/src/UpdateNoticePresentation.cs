using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// When the "updating" notice shows: only after an update has been requested for a second, and for a short
/// while after it ends so the change is visible.
/// </summary>
public sealed class UpdateNoticeVisibility {
    private static readonly TimeSpan ShowDelay = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan UpdatedHold = TimeSpan.FromMilliseconds(750);

    private readonly IClock _clock;
    private TimeSpan? _requestedSince;
    private TimeSpan? _shownSince;

    public UpdateNoticeVisibility(IClock clock) => _clock = clock;

    public static bool IsRequested(bool updateInProgress, AddinRunState state) =>
        updateInProgress || state is AddinRunState.Paused or AddinRunState.Stopped;

    public UpdateNoticePresentation Update(bool requested, bool ownerVisible) {
        if (!ownerVisible) {
            Reset();
            return UpdateNoticePresentation.Hidden;
        }

        var now = _clock.Now;
        if (requested) {
            _requestedSince ??= now;
            if (_shownSince.HasValue) {
                return UpdateNoticePresentation.Updating;
            }
            if (now - _requestedSince < ShowDelay) {
                return UpdateNoticePresentation.Hidden;
            }
            _shownSince = now;
            return UpdateNoticePresentation.Updating;
        }

        if (_requestedSince.HasValue && _shownSince.HasValue) {
            _shownSince = now;
        }
        _requestedSince = null;
        if (_shownSince is { } shownSince && now - shownSince < UpdatedHold) {
            return UpdateNoticePresentation.Updated;
        }
        Reset();
        return UpdateNoticePresentation.Hidden;
    }

    public void Reset() {
        _requestedSince = null;
        _shownSince = null;
    }
}

/// <summary>
/// How long one update batch works, how long it waits before the next, and how many writes it carries.
/// </summary>
public sealed record UpdatePaceProfile(TimeSpan WorkDuration, TimeSpan ContinuationGap, int MaxWrites) {
    // The longest a verified batch is held in one callback when the measured fixed cost exceeds its work duration.
    private static readonly TimeSpan FastMaximumWorkDuration = TimeSpan.FromSeconds(10);
    // The longest an unverified ChatOnly batch is held in one callback.
    private static readonly TimeSpan ChatOnlyMaximumWorkDuration = TimeSpan.FromSeconds(30);

    private TimeSpan MaximumWorkDuration { get; init; }

    /// <summary>
    /// A pace whose timing has not been verified; it is never saved.
    /// </summary>
    public bool Unverified { get; init; }

    public bool YieldsToInput { get; init; }

    public static UpdatePaceProfile For(UpdatePace pace) => pace switch {
        // Shorter idle gaps deliberately let Revit present idle callbacks between small batches.
        UpdatePace.Slow => new(TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(250), 20) { YieldsToInput = true },
        UpdatePace.Balanced => For(UpdatePace.Fast) with { YieldsToInput = true },
        UpdatePace.Fast => new(TimeSpan.FromMilliseconds(600), TimeSpan.FromMilliseconds(10), 500),
        UpdatePace.ChatOnly => new(TimeSpan.FromSeconds(10), TimeSpan.FromMilliseconds(10), 5000) {
            MaximumWorkDuration = ChatOnlyMaximumWorkDuration, Unverified = true,
        },
        _ => throw new ArgumentOutOfRangeException(nameof(pace), pace, "Unknown update pace."),
    };

    /// <summary>
    /// The work share of the next callback. An unverified pace works at least its work duration and at most its
    /// maximum. Otherwise the measured fixed cost is taken from the work duration; once it reaches it, a pace
    /// that yields to input gets nothing more, and any other is capped at ten seconds.
    /// </summary>
    public TimeSpan BatchWorkDuration(TimeSpan lastFixedCost) {
        if (Unverified) {
            var unverifiedBudget = lastFixedCost > WorkDuration ? lastFixedCost : WorkDuration;
            return unverifiedBudget <= MaximumWorkDuration ? unverifiedBudget : MaximumWorkDuration;
        }

        var measured = lastFixedCost > TimeSpan.Zero ? lastFixedCost : TimeSpan.Zero;
        if (measured < WorkDuration) {
            return WorkDuration - measured;
        }
        return YieldsToInput
            ? TimeSpan.Zero
            : measured < FastMaximumWorkDuration ? measured : FastMaximumWorkDuration;
    }
}

public static class UpdatePaceOptions {
    /// <summary>
    /// The environment variable that opts in to the ChatOnly pace.
    /// </summary>
    public const string ChatOnlyVariable = "FENNORA_CHAT_ONLY_PACE_ENABLED";

    private const string ChatOnly = nameof(UpdatePace.ChatOnly);
    private const string ChatOnlyLabel = "Chat only (fastest)";

    public static bool ChatOnlyOffered(Func<string, string?>? environment = null) =>
        OptInFlag.IsEnabled((environment ?? Environment.GetEnvironmentVariable)(ChatOnlyVariable));

    /// <summary>
    /// The paces the ribbon selector offers, in the order it lists them. ChatOnly stays last: it is the one
    /// choice that trades accuracy for speed.
    /// </summary>
    public static IReadOnlyList<string> ChoicesWhen(bool chatOnlyOffered) =>
        chatOnlyOffered ? [nameof(UpdatePace.Slow), nameof(UpdatePace.Balanced), nameof(UpdatePace.Fast), ChatOnly] : [
            nameof(UpdatePace.Slow), nameof(UpdatePace.Balanced), nameof(UpdatePace.Fast)];

    /// <summary>
    /// The label the selector shows for a choice. Only ChatOnly is shown under another label; the names stay the
    /// binding contract.
    /// </summary>
    public static string Label(string choice) => choice switch {
        ChatOnly => ChatOnlyLabel,
        _ => choice,
    };

    /// <summary>The inverse of <see cref="Label"/>: the selector's displayed word back to the binding's contract name.</summary>
    public static string NameOfLabel(string label) => label == ChatOnlyLabel ? ChatOnly : label;

    /// <summary>
    /// What the chosen pace trades, stated where the choice is made.
    /// </summary>
    public static string ToolTip(string choice) => choice switch {
        nameof(UpdatePace.Slow) => "Shorter freezes between batches, and Lanlafen AI pauses while you click or type; a single large change still freezes Revit for seconds.",
        nameof(UpdatePace.Balanced) => "Default pace; Revit pauses for up to a few seconds per batch, and Lanlafen AI pauses while you click or type.",
        nameof(UpdatePace.Fast) => "Like Balanced, but Lanlafen AI keeps working while you click or type, so Revit may answer a click a batch later.",
        ChatOnly => "Fastest. Lanlafen AI does not re-check the model between batches: do not edit in Revit while it works. Files saved in this pace are re-checked the next time they open.",
        _ => throw new ArgumentOutOfRangeException(nameof(choice), choice, "Unknown update pace."),
    };

    /// <summary>The combo's width: wider where the ChatOnly label has to fit.</summary>
    public static double SelectorWidth(bool chatOnlyOffered) => chatOnlyOffered ? 150 : 100;
}

/// <summary>
/// Persistence for the native Revit dropdown's chosen pace.
/// </summary>
public sealed class UpdatePacePreference {
    private readonly string _path;

    /// <summary>The pace builds from this point on use: the file's value at startup, then whatever the Revit dropdown last selected.</summary>
    public UpdatePace Current { get; private set; } = UpdatePace.Balanced;

    /// <summary>What the file itself holds right now - the last pace the Revit dropdown saved.</summary>
    public UpdatePace Saved { get; private set; } = UpdatePace.Balanced;

    public UpdatePacePreference(string path) => _path = path;

    public static string UserPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "FennoRa", "revit-addin", "update-pace.txt");

    /// <summary>The file's text when it names no pace this build accepts; otherwise null.</summary>
    public string? UnknownSavedName { get; private set; }

    /// <summary>
    /// Reads the saved pace. A missing file, or a name this build does not accept, reads as Balanced.
    /// </summary>
    public UpdatePace Load() {
        try {
            var text = File.ReadAllText(_path).Trim();
            UnknownSavedName = TryParse(text, chatOnlyOffered: false, out var pace) ? null : text;
            return Current = Saved = pace;
        } catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) {
            UnknownSavedName = null;
            return Current = Saved = UpdatePace.Balanced;
        }
    }

    /// <summary>Startup's pace: ChatOnly where it is offered, otherwise the saved one.</summary>
    public UpdatePace Start(bool chatOnlyOffered) {
        var loaded = Load();
        return Current = chatOnlyOffered ? UpdatePace.ChatOnly : loaded;
    }

    /// <summary>Startup's binding order: the starting pace, the file's own saved pace if it differs, then the shipped Balanced default.</summary>
    public IReadOnlyList<UpdatePace> BindOrder(UpdatePace starting) => [.. new[] { starting, Saved, UpdatePace.Balanced }.Distinct()];

    /// <summary>Only a pace that completed its own binding call becomes <see cref="Current"/>.</summary>
    public UpdatePace Bound(UpdatePace pace) => Current = pace;

    /// <summary>Resolves a pace name; ChatOnly only where it is offered, anything else reads as Balanced and fails.</summary>
    public static bool TryParse(string name, bool chatOnlyOffered, out UpdatePace pace) {
        (var ok, pace) = name switch {
            nameof(UpdatePace.Slow) => (true, UpdatePace.Slow),
            nameof(UpdatePace.Balanced) => (true, UpdatePace.Balanced),
            nameof(UpdatePace.Fast) => (true, UpdatePace.Fast),
            nameof(UpdatePace.ChatOnly) when chatOnlyOffered => (true, UpdatePace.ChatOnly),
            _ => (false, UpdatePace.Balanced),
        };
        return ok;
    }

    /// <summary>
    /// The Revit dropdown's SelectionChanged handler calls this. An unverified pace is used from now on but never
    /// persisted; any other is saved.
    /// </summary>
    public void Select(UpdatePace pace) {
        if (UpdatePaceProfile.For(pace).Unverified) {
            Current = pace;
            return;
        }
        Save(pace);
    }

    public void Save(UpdatePace pace) {
        if (UpdatePaceProfile.For(pace).Unverified) {
            throw new ArgumentOutOfRangeException(nameof(pace), pace, "An unverified pace is never saved.");
        }

        LibraryFileWrite.ReplaceAllText(_path, pace.ToString());
        Current = Saved = pace;
    }
}
