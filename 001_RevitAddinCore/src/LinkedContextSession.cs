using System;

namespace RevitAddin.Core;

/// <summary>
/// What the import command needs to produce a linked context:
/// the session token and the factory for its service.
/// </summary>
/// <param name="SessionToken">Token that identifies the session.</param>
/// <param name="OpenService">Builds a service bound to an upload.</param>
public sealed record LinkedContextSession(
    string SessionToken,
    Func<GcsResumableUpload, ILinkedContextService> OpenService);
