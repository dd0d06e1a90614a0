using System;

namespace RevitAddin.Core;

/// <summary>
/// How a linked-context export of one host ended.
/// </summary>
public enum LinkExportOutcome
{
    /// <summary>The export ran and wrote its file.</summary>
    Written,

    /// <summary>The export ran but wrote no file.</summary>
    NoFile,

    /// <summary>The export failed; no new file was written.</summary>
    Failed,

    /// <summary>The export was never run.</summary>
    NotRun,
}

/// <summary>One host's linked-context export result: its outcome and, when one was written, the stored file.</summary>
public sealed record LinkExport(
    LinkExportOutcome Outcome,
    GzippedIfc? File = null,
    // The time the export took, when one ran.
    TimeSpan? Executed = null)
{
    /// <summary>
    /// These are shared instances. A timed result is built with `with`, which makes a copy, so
    /// these never carry an Executed time.
    /// </summary>
    public static LinkExport NoFile { get; } = new(LinkExportOutcome.NoFile);
    public static LinkExport Failed { get; } = new(LinkExportOutcome.Failed);
    /// <summary>
    /// Drain hands this back unchanged when an export reports it did not run.
    /// </summary>
    public static LinkExport NotRun { get; } = new(LinkExportOutcome.NotRun);

    /// <summary>A written result; it always carries its file.</summary>
    public static LinkExport Written(GzippedIfc file) => new(LinkExportOutcome.Written, file ?? throw new ArgumentNullException(nameof(file)));
}
