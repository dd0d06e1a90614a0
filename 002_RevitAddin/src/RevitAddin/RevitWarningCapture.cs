/*
 * Maps Revit built-in failure GUIDs to warning intent rules. Several failures share one rule: both
 * room-enclosure failures map to RoomNotEnclosed, and three opening or cutout failures map to
 * OpeningDoesNotCut. The finalizer completes a warning capture with the transaction's outcome,
 * then runs a completion callback, then forwards the same outcome to an optional next finalizer.
 * Nested finally blocks keep that order even when a step throws.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Translates Revit's transaction-scoped diagnostics into Velvefen's
/// deliberately conservative intent policy.
/// </summary>
internal static class RevitWarningIntentRules
{
    /// <summary>Translator table only; the intent behavior of each rule
    /// lives in <see cref="WarningIntentPolicy"/>.</summary>
    internal static readonly IReadOnlyDictionary<Guid, WarningIntentRule>
        ByFailureId = new Dictionary<Guid, WarningIntentRule>
        {
            [BuiltInFailures.RoomFailures.RoomNotEnclosed.Guid] =
                WarningIntentPolicy.RoomNotEnclosed,
            [BuiltInFailures.RoomFailures.RoomNotEnclosedRooms.Guid] =
                WarningIntentPolicy.RoomNotEnclosed,
            [BuiltInFailures.OpeningFailures.OpeningDoesnotCutHost.Guid] =
                WarningIntentPolicy.OpeningDoesNotCut,
            [BuiltInFailures.OpeningFailures.OpeningRectDoesnotCutHost.Guid] =
                WarningIntentPolicy.OpeningDoesNotCut,
            [BuiltInFailures.CutFailures.CutoutNotCuttingAnything.Guid] =
                WarningIntentPolicy.OpeningDoesNotCut,
            [BuiltInFailures.OpeningFailures.OpeningPartiallyCutsHost.Guid] =
                WarningIntentPolicy.OpeningPartiallyCuts
        };
}

/// <summary>Completes the warning capture with the transaction's outcome,
/// then hands that outcome on to the next finalizer.</summary>
internal sealed class RevitWarningCaptureFinalizer(
    WarningCaptureTransaction capture,
    ITransactionFinalizer? next,
    Action completed)
    : ITransactionFinalizer
{
    /// <summary>
    /// Because of the nested finally blocks, the callback and the next finalizer both still run if
    /// Complete throws, and the exception surfaces only after them.
    /// </summary>
    public void OnCommitted(Document document, string transactionName)
    {
        try
        {
            capture.Complete(committed: true);
        }
        finally
        {
            try
            {
                completed();
            }
            finally
            {
                next?.OnCommitted(document, transactionName);
            }
        }
    }

    public void OnRolledBack(Document document, string transactionName)
    {
        try
        {
            capture.Complete(committed: false);
        }
        finally
        {
            // Rollback follows the same order as commit: complete the capture as not committed,
            // then the callback, then the next finalizer, each still run if an earlier step
            // throws.
            try { completed(); }
            finally { next?.OnRolledBack(document, transactionName); }
        }
    }
}
