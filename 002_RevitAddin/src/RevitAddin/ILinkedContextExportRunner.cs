/*
 * Runs a supplied link export function asynchronously for a given host key.
 */
using RevitAddin.Core;

namespace RevitAddin;

internal interface ILinkedContextExportRunner
{
    Task<LinkExport> RunAsync(string hostKey, Func<LinkExport> export, CancellationToken cancellationToken);
}
