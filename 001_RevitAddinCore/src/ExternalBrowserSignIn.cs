/*
 * Gates an external-browser sign-in that the embedded service page requests, so the callback it
 * hands back to the panel is checked first. ExternalBrowserSignIn holds the pure checks: a sender
 * is accepted only if it shares an origin with the current page and counts as service navigation,
 * and an authorization URL must point away from the service and carry a state and a callback that
 * lead back to it. ExternalSignInController acts on bridge requests: a start request prepares a
 * fresh listener, and an authorize request hands that listener the URL. When the listener returns,
 * the controller navigates to the resulting callback, but only if that listener is still the
 * pending one.
 */
using System.Text.Json;

namespace RevitAddin.Core;

public sealed record ExternalSignInAuthorization(Uri AuthorizationUri, Uri ServiceCallback, string State);

/// <summary>Pure leading rules for external sign-in, separated from Revit and Chromium types.</summary>
public static class ExternalBrowserSignIn
{
    public static bool IsTrustedSender(
        string source,
        string current,
        string configuredBase,
        Uri active) =>
        TryHttpUri(source, out var sourceUri)
        && TryHttpUri(current, out var currentUri)
        && SameOrigin(sourceUri, currentUri)
        && IsServiceNavigation(source, configuredBase, active);

    /// <summary>Accepts the bootstrapped service origin before login, after a verified manifest repoint,
    /// and an already repointed current origin that returns to the login form.</summary>
    public static bool IsServiceNavigation(string target, string configuredBase, Uri active)
    {
        if (ServiceOrigin.SessionOrigin(configuredBase, target) != null)
            return true;
        // A target that fails the session-origin check can still pass if the manifest can repoint
        // to its origin and that origin is the one now active.
        if (!TryHttpUri(target, out var uri) || !TryHttpUri(configuredBase, out var configured))
            return false;
        var origin = uri.GetLeftPart(UriPartial.Authority);
        return ServiceOrigin.TryRepoint(configuredBase, null, origin) != null && SameOrigin(uri, active);
    }

    public static ExternalSignInAuthorization? Authorize(
        string target,
        string configuredBase,
        Uri active)
    {
        // Because && binds tighter than ||, this rejects plain-http URLs unless they are loopback.
        // It also rejects a URL that is itself service navigation, since authorization must take
        // place away from the service. The state is capped at 4096 characters, and the redirect
        // must be exactly the service's /auth/callback with no query or fragment.
        if (!TryHttpUri(target, out var authorization)
            || authorization.Scheme != Uri.UriSchemeHttps
                && !authorization.IsLoopback
            || IsServiceNavigation(target, configuredBase, active)
            || ParseQuery(authorization.Query) is not { } challenge
            || !challenge.TryGetValue("state", out var state)
            || !state.StartsWith("external.", StringComparison.Ordinal)
            || state.Length > 4096
            || !challenge.TryGetValue("redirect_uri", out var callback)
            || !TryHttpUri(callback, out var callbackUri)
            || callbackUri.AbsolutePath != "/auth/callback"
            || callbackUri.Query.Length != 0
            || callbackUri.Fragment.Length != 0
            || !IsServiceNavigation(callback, configuredBase, active))
            return null;
        return new(authorization, callbackUri, state);
    }

    internal static Uri? Callback(
        string target,
        Uri expectedReturn,
        ExternalSignInAuthorization authorization)
    {
        // Only a root-relative path is accepted. A path starting with "//" is refused because it
        // would resolve to another host. For example, "/cb?state=external.x&code=abc", resolved
        // against a return URI whose path is /cb, becomes the service callback with
        // "?state=external.x&code=abc".
        if (!target.StartsWith('/')
            || target.StartsWith("//", StringComparison.Ordinal)
            || !Uri.TryCreate(expectedReturn, target, out var uri)
            || !SameOrigin(uri, expectedReturn)
            || uri.AbsolutePath != expectedReturn.AbsolutePath
            || uri.Fragment.Length != 0
            || ParseQuery(uri.Query) is not { Count: 2 } query
            || !query.TryGetValue("state", out var state)
            || state != authorization.State)
            return null;
        // With exactly two parameters, one being state, the other must be error or code. A pair
        // such as state and foo looks for code, finds none, and returns null.
        var result = query.ContainsKey("error") ? "error" : "code";
        if (!query.TryGetValue(result, out var value) || string.IsNullOrEmpty(value))
            return null;

        var builder = new UriBuilder(authorization.ServiceCallback);
        // Both values are escaped again, so a decoded '&' or '=' cannot add parameters to the
        // service callback.
        builder.Query = "state=" + Uri.EscapeDataString(state) + "&"
            + result + "=" + Uri.EscapeDataString(value);
        return builder.Uri;
    }

    /// <summary>Returns <c>null</c> for duplicate or non-form-encoded parameters.</summary>
    private static Dictionary<string, string>? ParseQuery(string query)
    {
        // An empty query yields an empty dictionary, not null.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in query.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting at most twice keeps any '=' inside the value, so "a=1=2" gives key "a" and
            // value "1=2". An item with no '=' fails the whole parse.
            var parts = item.Split('=', 2);
            if (parts.Length != 2 || !result.TryAdd(Decode(parts[0]), Decode(parts[1])))
                return null;
        }
        return result;
    }

    /// <summary>
    /// '+' is turned into a space before unescaping, following form encoding, so an escaped "%2B"
    /// still decodes to '+'.
    /// </summary>
    private static string Decode(string value) =>
        Uri.UnescapeDataString(value.Replace('+', ' '));

    /// <summary>
    /// URIs that embed user info are refused, along with any non-http scheme.
    /// </summary>
    private static bool TryHttpUri(string value, out Uri uri) =>
        Uri.TryCreate(value, UriKind.Absolute, out uri)
            && uri.Scheme is "http" or "https"
            && uri.UserInfo.Length == 0;

    private static bool SameOrigin(Uri? left, Uri? right) =>
        right is { IsAbsoluteUri: true }
            && left.Scheme == right.Scheme
            && left.IdnHost == right.IdnHost
            && left.Port == right.Port;
}

/// <summary>Callbacks that isolate the controller from Revit commands and WebView2 types.</summary>
public sealed record ExternalSignInActions(
    Action<string> PostMessage,
    Action<Uri> OpenBrowser,
    Action<Uri> Navigate,
    Action<string> Notify,
    Action<string> Warn);

/// <summary>Owns one privileged, single-use listener for a single UI command.</summary>
public sealed class ExternalSignInController : IDisposable
{
    private string _configuredBase;
    private ExternalSignInActions _actions;
    /// <summary>
    /// At most one listener is pending; starting again or refusing navigation replaces or clears
    /// it.
    /// </summary>
    private ExternalSignInListener? _pending;
    private bool _disposed;

    public ExternalSignInController(string configuredBase, ExternalSignInActions actions)
    {
        _configuredBase = configuredBase;
        _actions = actions;
    }

    public bool Handle(BridgeEnvelope request, string source, string currentPage, Uri activeService)
    {
        // Returning false leaves other request kinds to other handlers. Every return after this
        // point consumes the request, even when it is ignored.
        if (request.Kind is not ("external_sign_in_start" or "external_sign_in_authorize"))
            return false;
        if (_disposed)
            return true;
        if (!ExternalBrowserSignIn.IsTrustedSender(source, currentPage, _configuredBase, activeService))
        {
            _actions.Warn("Refused an external sign-in request from an untrusted page");
            return true;
        }

        if (request.Kind == "external_sign_in_authorize")
        {
            // An authorize request with no pending listener does nothing. A missing or non-string
            // authorization_url is passed on as an empty string, and the task is not awaited.
            if (_pending is { } listener)
                _ = CompleteAsync(listener, (request.Payload.ValueKind == JsonValueKind.Object
                        && request.Payload.TryGetProperty("authorization_url", out var url)
                        && url.ValueKind == JsonValueKind.String ? url.GetString() : null) ?? "", activeService);
            return true;
        }

        Prepare(request.Id);
        return true;
    }

    private void Prepare(string id)
    {
        // Any earlier listener is disposed first, so a repeated start supersedes it.
        DiscardPending();
        try
        {
            _pending = new();
            _actions.PostMessage(JsonSerializer.Serialize(new
            {
                kind = "external_sign_in_ready",
                id,
                return_url = _pending.ReturnUri.AbsoluteUri,
            }));
        }
        catch (Exception cause)
        {
            DiscardPending();
            _actions.Warn("Could not prepare external sign-in (" + cause.GetType().Name + ")");
            // The ready reply is still sent, but without return_url, so the page receives an
            // answer to its id even when preparation fails.
            _actions.PostMessage(JsonSerializer.Serialize(
                new { kind = "external_sign_in_ready", id }));
        }
    }

    /// <summary>Cancels the outstanding authorization and reports why when the service has navigated away.</summary>
    public bool RefuseNavigation(string target, Uri activeService)
    {
        // A navigation that stays within the service leaves the pending sign-in alone; only a move
        // outside it cancels the sign-in.
        if (_pending is null
            || ExternalBrowserSignIn.IsServiceNavigation(target, _configuredBase, activeService))
            return false;
        DiscardPending();
        _actions.Notify("Sign-in needs an updated Lanlafen AI service. Please try again after it is updated.");
        return true;
    }

    private async Task CompleteAsync(
        ExternalSignInListener listener,
        string target,
        Uri activeService)
    {
        var navigating = false;
        try
        {
            var callback = await listener.OpenAsync(target, _configuredBase, activeService, _actions.OpenBrowser);
            // While OpenAsync was awaited, a newer start or a refused navigation may have replaced
            // the listener. Its stale result is then dropped.
            if (_pending == listener)
            {
                DiscardPending();
                // This is set before Navigate, so that an exception thrown by Navigate is still
                // reported even though _pending no longer equals this listener.
                navigating = true;
                _actions.Navigate(callback);
            }
        }
        catch (Exception cause)
        {
            if (navigating || _pending == listener)
            {
                _actions.Warn("External sign-in did not complete (" + cause.GetType().Name + ")");
                _actions.Notify("Sign-in did not finish. Try again in the Lanlafen AI panel.");
            }
        }
        finally
        {
            // A replacement transfers ownership to the newer command.
            if (_pending == listener)
                DiscardPending();
            else
                listener.Dispose();
        }
    }

    public void Dispose()
    {
        // Once set, later Handle calls consume their requests without acting on them.
        _disposed = true;
        DiscardPending();
    }

    private void DiscardPending()
    {
        // The field is cleared before Dispose runs, so the listener being disposed is no longer
        // seen as pending.
        var pending = _pending;
        _pending = null;
        pending?.Dispose();
    }
}
