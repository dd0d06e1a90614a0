using System.Globalization;

using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// The feedback form's state: this record owns every decision the form
/// makes: the message clip, the screenshot choice, the sending phase, and
/// the wording that reports the outcome.
/// </summary>
public sealed class FeedbackForm
{
    /// <summary>The form's headline.</summary>
    public const string Headline = "Lanlafen AI — send feedback";

    /// <summary>The message field's label.</summary>
    public const string MessageLabel = "Message";

    /// <summary>
    /// The message field's placeholder — WHAT a useful report says.
    /// </summary>
    public const string MessagePlaceholder =
        "To report an issue, please describe what happened and how to reproduce it";

    /// <summary>The attachments group's heading.</summary>
    public const string AttachmentsHeading = "Attachments";

    /// <summary>The screenshot's named file in the report.</summary>
    public const string ScreenshotName = "Screenshot of Revit";

    /// <summary>The screenshot choice's label.</summary>
    public const string ScreenshotLabel = "Include screenshot";

    /// <summary>The screenshot choice's one-line note.</summary>
    public const string ScreenshotNote = "may include details Lanlafen AI does not sync";

    /// <summary>The missing-screenshot state's label (grey, not a choice).</summary>
    public const string ScreenshotMissing =
        "No screenshot: Revit's window could not be captured";

    /// <summary>The log attachment's label.</summary>
    public const string LogLabel = "Lanlafen AI add-in logs";

    /// <summary>The preview disclosure's label.</summary>
    public const string PreviewLabel = "Show attached data";

    /// <summary>The form's cancel command.</summary>
    public const string CancelLabel = "Cancel";

    /// <summary>The form's acknowledgement command (the sent state).</summary>
    public const string CloseLabel = "Close";

    /// <summary>The form's send command.</summary>
    public const string SendLabel = "Send feedback";

    /// <summary>The in-flight state's progress text.</summary>
    public const string SendingText = "Sending…";

    /// <summary>The wording shown when no session is present, verbatim.</summary>
    public const string NoSessionText = "Open a Lanlafen AI chat to send feedback";

    private readonly FeedbackSnapshot _snapshot;
    private string _message;
    private bool _includeScreenshot;
    private string? _status;

    /// <summary>
    /// A form over the snapshot the shell captured BEFORE opening it; the
    /// prefill is the clipped text to start the message with (empty for
    /// a user's own initiative), and <paramref name="hasSession"/> decides
    /// whether the send is available at all.
    /// </summary>
    public FeedbackForm(FeedbackSnapshot snapshot, string prefill, bool hasSession)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        _snapshot = snapshot;
        // A null prefill becomes empty, and the prefill goes through the same 5000-character clip
        // as every later write to Message.
        _message = Clip(prefill ?? string.Empty);
        HasSession = hasSession;
        // The screenshot starts ticked whenever one was captured. Without a capture it starts
        // false and cannot be turned on.
        _includeScreenshot = HasScreenshot;
    }

    /// <summary>The form's phase: the only place an upload exists.</summary>
    public FeedbackPhase Phase { get; private set; } = FeedbackPhase.Editing;

    /// <summary>Whether a session is present (the send's gate).</summary>
    public bool HasSession { get; }

    /// <summary>The message, already clipped to 5000 characters on every write.</summary>
    public string Message
    {
        get => _message;
        // Null is stored as empty, so the counter and CanSend never see null.
        set => _message = Clip(value ?? string.Empty);
    }

    /// <summary>The screenshot choice; meaningless without a capture.</summary>
    public bool IncludeScreenshot
    {
        get => _includeScreenshot;
        // Asking for the screenshot without a capture is ignored, so the consent never names an
        // image that does not exist.
        set => _includeScreenshot = value && HasScreenshot;
    }

    /// <summary>The log choice; defaults to detailed.</summary>
    public FeedbackLogChoice LogChoice { get; set; } = FeedbackLogChoice.Detailed;

    /// <summary>Whether Revit's window was captured.</summary>
    public bool HasScreenshot => !_snapshot.Screenshot.IsEmpty;

    /// <summary>The captured screenshot bytes the shell displays on its control.</summary>
    public ReadOnlyMemory<byte> Screenshot => _snapshot.Screenshot;

    /// <summary>The counter label, e.g. <c>"37 / 5000"</c>.</summary>
    public string CounterText =>
        string.Create(CultureInfo.InvariantCulture, $"{_message.Length} / {5000}");

    /// <summary>True while an editable form stands; false during and after an upload.</summary>
    public bool InputsEnabled => Phase is FeedbackPhase.Editing or FeedbackPhase.Failed;

    /// <summary>Whether the send command is available now.</summary>
    public bool CanSend => InputsEnabled && HasSession && _message.Trim().Length > 0;

    /// <summary>The dismiss command's label (<see cref="CloseLabel"/> once sent).</summary>
    public string DismissLabel => Phase == FeedbackPhase.Sent ? CloseLabel : CancelLabel;

    /// <summary>
    /// Whether the attachment choices stand — every phase but the sent one,
    /// where no choice can change the filed report.
    /// </summary>
    public bool ChoicesVisible => Phase != FeedbackPhase.Sent;

    /// <summary>
    /// The screenshot choice is SHOWN only when a screenshot exists; its
    /// "not captured" state is <see cref="ScreenshotMissing"/> instead.
    /// </summary>
    public bool ScreenshotChoiceVisible => ChoicesVisible && HasScreenshot;

    /// <summary>Whether the choice standing is interactive (not while uploading).</summary>
    public bool ScreenshotChoiceEnabled => InputsEnabled && HasScreenshot;

    /// <summary>The in-flight progress control's visibility.</summary>
    public bool ProgressVisible => Phase == FeedbackPhase.Sending;

    /// <summary>The send control's visibility (hidden once sent).</summary>
    public bool SendVisible => Phase != FeedbackPhase.Sent;

    /// <summary>The report id once accepted.</summary>
    public string? FeedbackId { get; private set; }

    /// <summary>The last status line: progress, the reference, or the refusal.</summary>
    public string? StatusText
    {
        get
        {
            // BeginSend requires a session, so without one the phase never leaves Editing and this
            // line always replaces _status.
            if (!HasSession && Phase == FeedbackPhase.Editing)
            {
                return NoSessionText;
            }
            return _status;
        }
    }

    /// <summary>True when a status line stands.</summary>
    public bool StatusVisible => StatusText is not null;

    /// <summary>True for a failure line (styled differently from progress/success).</summary>
    public bool StatusIsWarning => Phase == FeedbackPhase.Failed || (!HasSession && Phase == FeedbackPhase.Editing);

    /// <summary>
    /// The diagnostics the form would send RIGHT NOW — the disclosure and
    /// the send are derived from this single computation, so the JSON the
    /// user reads cannot drift from the document posted.
    /// </summary>
    public FeedbackClientDiagnostics Diagnostics =>
        _snapshot.ToDiagnostics(IncludeScreenshot, LogChoice);

    /// <summary>
    /// The disclosure's content (<see cref="FeedbackSnapshot.ToPreviewJson"/>).
    /// </summary>
    public string PreviewJson => FeedbackSnapshot.ToPreviewJson(Diagnostics);

    /// <summary>
    /// Moves to sending and returns the upload to post — everything there is
    /// to send, exactly as disclosed. The caller performs the post, then
    /// reports the answer through exactly one of
    /// <see cref="Complete"/>/<see cref="Fail"/>.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// The form cannot send (phase or session).
    /// </exception>
    public FeedbackUpload BeginSend()
    {
        // CanSend is false while Sending or once Sent, so a repeated send cannot post twice.
        // Failed allows a retry, and a whitespace-only message is refused.
        if (!CanSend)
        {
            throw new InvalidOperationException("Feedback cannot be sent now.");
        }

        Phase = FeedbackPhase.Sending;
        _status = SendingText;

        // Diagnostics is read once, and the bytes are gated on the consent inside that same value,
        // so the posted image always matches what the preview declared.
        var diagnostics = Diagnostics;
        return new FeedbackUpload(
            _message,
            diagnostics,
            diagnostics.Consent.Screenshot ? _snapshot.Screenshot : ReadOnlyMemory<byte>.Empty);
    }

    /// <summary>
    /// Records the server's REPORTED outcome: the ack sets the sent state
    /// and reveals the reference; a refused or unreachable post keeps every
    /// field and shows the failure line.
    /// </summary>
    public void Complete(FeedbackUploadResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Complete and Fail only apply after BeginSend. A second report for the same send throws,
        // because the first one has already left Sending.
        RequireSending();

        // Only Filed counts as sent. Every other outcome moves to Failed, keeping the message and
        // choices so the user can retry.
        if (result is FeedbackUploadResult.Filed filed)
        {
            Phase = FeedbackPhase.Sent;
            FeedbackId = filed.FeedbackId;
            _status = "Sent. Reference: " + filed.FeedbackId;
            return;
        }

        Phase = FeedbackPhase.Failed;
        _status = FailureText(result);
    }

    /// <summary>
    /// A TRANSPORT fault while sending (the post could not deliver at all).
    /// </summary>
    public void Fail(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        RequireSending();

        Phase = FeedbackPhase.Failed;
        // A JsonException means a reply arrived but could not be parsed, so it gets its own
        // wording apart from a delivery failure.
        _status = exception is System.Text.Json.JsonException
            ? "The server's reply could not be read. Try again"
            : "Could not send it. Try again";
    }

    /// <summary>
    /// The form's failure line for an outcome that is not an ack. Fixed
    /// user wording, decided from the outcome, never a raw transport string.
    /// </summary>
    public static string FailureText(FeedbackUploadResult result) => result switch
    {
        FeedbackUploadResult.Unreachable =>
            "Could not reach Lanlafen AI. Check your connection and try again",
        FeedbackUploadResult.Refused { Status: 413 } =>
            "Too large to send. Untick the screenshot or do not attach the log, and try again",
        FeedbackUploadResult.Refused { Status: 429 } refused =>
            $"Too many reports. Try again {RetryWhen(refused.RetryAfter)}",
        FeedbackUploadResult.Refused { Status: 401 or 403 or 404 or 410 } =>
            "Your session ended. Reopen the chat",
        FeedbackUploadResult.Refused { Status: 422 } refused =>
            string.IsNullOrEmpty(refused.Detail)
                ? "Lanlafen AI refused this report. Shorten the message and try again"
                : "Lanlafen AI refused this report: " + refused.Detail,
        FeedbackUploadResult.Refused =>
            "Lanlafen AI could not save it. Try again later",
        _ => throw new ArgumentOutOfRangeException(nameof(result), result, "Not a failed upload."),
    };

    /// <summary>
    /// Whether an outcome is a problem (the reported outcome, never the
    /// HTTP status alone).
    /// </summary>
    public static bool IsProblem(FeedbackUploadResult result) => result is not FeedbackUploadResult.Filed;

    /// <summary>
    /// The stated outcome phrase for the local outcome log (no token,
    /// message text, or diagnostics).
    /// </summary>
    public static string OutcomeLog(FeedbackUploadResult result) => result switch
    {
        FeedbackUploadResult.Filed => "report filed",
        FeedbackUploadResult.Unreachable =>
            "the report could not reach the server",
        FeedbackUploadResult.Refused refused =>
            string.Create(
                CultureInfo.InvariantCulture,
                $"the server refused the report: {refused.Status}"),
        _ => throw new ArgumentOutOfRangeException(nameof(result), result, "Not an upload result."),
    };

    /// <summary>
    /// Reads the payload's <c>message</c>: clipped to 5000 characters, or
    /// empty when the field is absent/not a string.
    /// </summary>
    public static string PrefillFrom(System.Text.Json.JsonElement payload)
    {
        // Checking ValueKind first matters because JsonElement.TryGetProperty throws on a
        // non-object. Any other shape gives an empty prefill instead of failing the form.
        if (payload.ValueKind != System.Text.Json.JsonValueKind.Object ||
            !payload.TryGetProperty("message", out var message) ||
            message.ValueKind != System.Text.Json.JsonValueKind.String)
        {
            return string.Empty;
        }

        return Clip(message.GetString() ?? string.Empty);
    }

    /// <summary>The line for a rate limit's remaining window, in words.</summary>
    private static string RetryWhen(TimeSpan? retryAfter)
    {
        // With no Retry-After, or a wait of 59 minutes or more, the wording is "in an hour".
        if (retryAfter is not { } wait || wait >= TimeSpan.FromMinutes(59))
        {
            return "in an hour";
        }

        // The minutes are rounded up, so 61 seconds reads "in 2 minutes". A zero or negative wait
        // is floored to 1 and reads "in a minute".
        var minutes = Math.Max(1, (int)Math.Ceiling(wait.TotalMinutes));
        return minutes == 1
            ? "in a minute"
            : string.Create(CultureInfo.InvariantCulture, $"in {minutes} minutes");
    }

    /// <summary>The programming-error guard: results only arrive mid-send.</summary>
    private void RequireSending()
    {
        // This guards against a result reported twice, or reported without a BeginSend.
        if (Phase != FeedbackPhase.Sending)
        {
            throw new InvalidOperationException("No feedback upload is in flight.");
        }
    }

    /// <summary>Clips to 5000 characters without splitting a pair.</summary>
    private static string Clip(string text)
    {
        var max = 5000;
        if (text.Length <= max)
        {
            return text;
        }

        // If index 4999 holds a high surrogate, its low half would fall past the cut. The pair is
        // dropped whole, leaving 4999 characters.
        var cut = char.IsHighSurrogate(text[max - 1]) ? max - 1 : max;
        return text[..cut];
    }

    /// <summary>The closed log choices, in the form's display order.</summary>
    public static readonly IReadOnlyList<(FeedbackLogChoice Choice, string Label)> LogChoices =
    [
        (FeedbackLogChoice.Detailed, "Attach detailed logs"),
        (FeedbackLogChoice.Scrubbed, "Attach scrubbed logs (text values replaced by their length)"),
        (FeedbackLogChoice.None, "Do not attach"),
    ];
}
