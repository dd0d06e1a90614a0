/*
 * Immutable value holding a pinned flag plus an optional source name and Uid.
 */
namespace RevitAddin;

internal sealed record ElementPinExport(bool Pinned, string? SourceName, string? Uid);
