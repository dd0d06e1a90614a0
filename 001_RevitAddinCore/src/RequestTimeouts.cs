using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace RevitAddin.Core;

/// <summary>
/// The timeout-and-cancellation surface for the add-in's HTTP calls.
///
/// Two ceilings, applied centrally rather than at each call site:
/// - every ordinary request is bounded by the handler's ordinary timeout
///   (<see cref="Default"/> unless another is given);
/// - a request marked with <see cref="ForLongWork"/> skips that bound and is
///   limited only by the client's own timeout, <see cref="LongWork"/>.
///
/// A caller's own cancellation surfaces unchanged; an ordinary timeout
/// surfaces as a <see cref="TaskCanceledException"/> carrying the elapsed
/// ceiling in its message and wrapping a <see cref="TimeoutException"/>.
/// </summary>
public sealed class RequestTimeouts : DelegatingHandler
{
    /// <summary>Ordinary request timeout: 120 seconds.</summary>
    public static readonly TimeSpan Default = TimeSpan.FromSeconds(120);

    /// <summary>Long-work ceiling: 61 minutes, the client timeout that bounds
    /// requests marked with <see cref="ForLongWork"/>.</summary>
    public static readonly TimeSpan LongWork = TimeSpan.FromMinutes(61);

    private static readonly HttpRequestOptionsKey<bool> LongWorkKey = new("FennoRa.LongWork");

    private readonly TimeSpan _ordinary;

    public RequestTimeouts(HttpMessageHandler inner, TimeSpan? ordinary = null) : base(inner)
    {
        // Null means Default. CancelAfter later treats zero as immediate cancellation and rejects
        // negatives other than Timeout.InfiniteTimeSpan.
        _ordinary = ordinary ?? Default;
    }

    /// <summary>A client whose ordinary requests are bounded by <see cref="Default"/>
    /// and whose long-work requests are bounded by <see cref="LongWork"/>.</summary>
    public static HttpClient CreateClient(Uri? baseAddress = null)
    {
        return new HttpClient(new RequestTimeouts(new HttpClientHandler()))
        {
            // The client timeout must cover long work, so it is set to LongWork. Ordinary requests
            // are cut sooner by the handler's own bound.
            Timeout = LongWork,
            BaseAddress = baseAddress,
        };
    }

    /// <summary>
    /// Marks a request as long work: the bound is the client's LongWork
    /// timeout rather than the ordinary one. Not the same as unbounded.
    /// </summary>
    public static void ForLongWork(HttpRequestMessage request)
    {
        ArgumentNullException.ThrowIfNull(request);
        request.Options.Set(LongWorkKey, true);
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // A long-work request keeps the caller's token unchanged, so only the client's Timeout
        // limits it.
        if (request.Options.TryGetValue(LongWorkKey, out var longWork) && longWork)
        {
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }

        // The linked source still honours the caller's cancellation while adding the ordinary
        // ceiling.
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        bounded.CancelAfter(_ordinary);
        try
        {
            return await base.SendAsync(request, bounded.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // This is reached only when the caller did not cancel, so the ordinary bound fired.
            // With the default the message reads "within 120 seconds".
            throw new TaskCanceledException(
                $"The request was canceled: no reply started within {_ordinary.TotalSeconds:0} seconds.",
                new TimeoutException(ex.Message, ex));
        }
    }
}
