using System.Text.Json;

namespace RevitAddin.Core;

/// <summary>
/// A handler the host bridge asks, in registration order, for a request of its <see cref="Kind"/>:
/// the first that can handle the payload answers it.
/// </summary>
public interface IHostQueryHandler
{
    /// <summary>The request kind this handler serves.</summary>
    string Kind { get; }

    /// <summary>Whether this handler answers the payload.</summary>
    bool CanHandle(JsonElement payload);

    /// <summary>The reply payload for the request.</summary>
    object Handle(JsonElement payload);
}
