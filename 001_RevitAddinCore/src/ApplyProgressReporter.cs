using System;
using System.Collections.Generic;
using System.Linq;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core
{
    /// <summary>
    /// What the long-running <c>forward_apply</c> has done, short enough to send back to the
    /// caller while the native operation is still inside the payload quiescence window.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Trunk's apply does not return until the <c>DocumentChanged</c> echo it provoked has been
    /// absorbed and nothing new is pending. A drawing check is exactly such a round — the check
    /// labels what it flagged, the checked data comes back as one set, and the absorb that
    /// follows (<see cref="RevitDocument.AbsorbApplied"/>, the hash, the identity sync) walks the
    /// whole window of a large model. So the caller's read deadline can lapse on a round the
    /// plugin finished properly: apply.py is then sent back on the same job, the
    /// <c>base_hash_mismatch</c> it gets typifies a job that never looked finished, and the work
    /// runs all over again on top of what has already been done.
    /// </para>
    /// <para>
    /// Every pass always lands the same way, success or failure: a successful pass sends
    /// <see cref="HostApplyProgressEvent"/> frames back under the same JobId, a failed one sends
    /// <see cref="HostApplyFailedEvent"/>, and the job's terminal <see cref="HostApplyResult"/>
    /// comes last. What this type guarantees on top of that — for callers that rely on the match
    /// — is that whatever it reports names the base the caller asked against, that a successful
    /// report has no failure alongside it, and that a failed pass reports where it stands now.
    /// </para>
    /// </remarks>
    public readonly record struct ApplyProgress(
        string BaseHash,
        int Pending,
        int Applied,
        bool Quiescent,
        HeldSet Held = default,
        ApplyFailure? Failure = null)
    {
        /// <summary>
        /// What a progress frame may carry by name; past that the frame says how many are held,
        /// which for a refused host without import evidence is nearly every element in the file.
        /// </summary>
        public const int HeldElementsLimit = 5000;

        /// <summary>Held elements the pass counted; the full set is <see cref="Held"/>.</summary>
        public int Blocked => Held.Count;

        /// <summary>Whether the held elements fit in a frame and so are named rather than counted.</summary>
        public bool NamesItsHeldElements =>
            Blocked <= HeldElementsLimit && !Held.Elements.Any(static element => element.Name == "Unverified Revit levels");
    }

    /// <summary>
    /// What a failed apply pass left standing, in the shape the progress messages carry — the
    /// wire's own frame owns the wire spelling, and the untyped pipe representation is not kept
    /// alive for what is now a typed contract. The hold names are <see cref="DocumentWriteHold"/>
    /// and <see cref="RevitDialogBlockKind"/> values because every frame that writes this is
    /// produced under one of their pins; the spelling there is the spelling the transaction
    /// reports with, so nothing here translates a handler enum into a name by hand.
    /// </summary>
    public sealed record ApplyFailure(
        int FailedPasses,
        string Hold,
        string Message,
        DateTimeOffset FailedAt,
        string? Detail = null)
    {
        /// <summary>
        /// What a failure frame may carry of a transaction-message detail; the complete text is
        /// not bounded and a frame that carried it would grow with whatever the interceptor saw.
        /// </summary>
        public const int MaxDetailLength = 8192;

        /// <summary>
        /// Anything over MaxDetailLength keeps its first 8182 characters plus the 10-character "
        /// [clipped]", so the result is exactly 8192. Null or shorter text passes through
        /// unchanged, which is why Build can apply this again to a detail that was already clipped.
        /// </summary>
        internal static string? BoundedDetail(string? detail) =>
            detail is not null && detail.Length > MaxDetailLength
                ? detail[..(MaxDetailLength - 10)] + " [clipped]"
                : detail;
    }

    /// <summary>
    /// The destination a result report is routed to; <see langword="init"/>-only so a pass that
    /// reports against whatever session is current later cannot holler at a different one. A
    /// <see langword="default"/> value is the absent case: the caller's channel predates the
    /// session keying or runs outside one entirely.
    /// </summary>
    public readonly record struct ApplyReportTarget(string? SessionId, string? DocumentKey);

    /// <summary>
    /// Decides when a long-running apply pass reports what it has done, and builds the wire
    /// events out of what it decided.
    /// </summary>
    /// <remarks>
    /// The cadence is the point, not a tuning knob: the progress frames of one apply are how the
    /// caller knows the round is not finished while the message loop drains the echo, so quiet
    /// frames sent too far apart leave the seam open again. A fixed ceiling below the caller's
    /// smallest read deadline was the original answer; this is its conditional replacement — the
    /// plugin speaks when there is something to say, and falls silent only while nothing changed
    /// and the caller already holds a report that will last until the next one.
    ///
    /// The rules, against what would and would not betray the round:
    ///   - progress is sent for a target once, so every report carries the base the check ran
    ///     against; <see cref="AfterFailedPass"/> is the way out when the base is all that could
    ///     be learnt
    ///   - whenever it changes — a new base, a pass whose native operation finished, drawing
    ///     tasks landing from a source — and whenever the previous pass failed, so a recovering
    ///     round states what is now held rather than only what did not recover
    ///   - when nothing changed but the previous report is older than
    ///     <see cref="DrainingInterval"/>, so a slow native operation still keeps the caller
    ///     watching; the interval is twice the smallest per-read ceiling used against anything
    ///     that uses this handler, which bounds the max silence a caller sees to about half its
    ///     read deadline and is what keeps the quiet case safe
    /// </remarks>
    public sealed class ApplyProgressReporter
    {
        /// <summary>
        /// Only a changed report that meets no other send rule waits for this interval.
        /// </summary>
        public static readonly TimeSpan DrainingInterval = TimeSpan.FromSeconds(5);

        private readonly IClock _clock;
        private ApplyReportTarget? _target;
        private string? _baseHash;
        private int _applied;
        private int _failedPasses;
        private ApplyProgress? _lastSent;
        private TimeSpan _lastSentAt;

        public ApplyProgressReporter(IClock clock)
        {
            ArgumentNullException.ThrowIfNull(clock);
            _clock = clock;
        }

        /// <summary>
        /// The report to send after a pass that settled, or <see langword="null"/> when the
        /// caller already holds an identical one.
        /// </summary>
        public ApplyProgress? AfterPass(
            ApplyReportTarget? target,
            string baseHash,
            IReadOnlyList<AppliedElement> applied,
            int pending,
            bool quiescent,
            IReadOnlyList<HeldElement>? held = null,
            bool verificationPending = false)
        {
            ArgumentNullException.ThrowIfNull(baseHash);
            ArgumentNullException.ThrowIfNull(applied);

            // A pass that asked for re-entry is not quiescent: the draining, its own progress
            // frame and the report the caller holds for however long all call for one more pass.
            quiescent &= !verificationPending;

            // Without a target nothing is tracked: counts, failures and the last report stay as
            // they were.
            if (target is null)
            {
                return null;
            }
            // Track must run before the counters are read. A new target or base resets _applied
            // and _failedPasses, and without this order counts from the old base would go into the
            // new report.
            var baseChanged = Track(target.Value, baseHash);
            // Captured before the reset so the first settled pass after any failure always goes
            // out.
            var recovering = _failedPasses > 0;
            _failedPasses = 0;
            // Counts add up across passes on the same base and are cleared only by a base change.
            // For example, 3 Added, then 2 Updated and 1 Skipped, gives Applied 5.
            _applied += applied.Count(static element => IsHostWrite(element.Op));

            var report = new ApplyProgress(
                baseHash,
                pending,
                _applied,
                quiescent,
                new HeldSet(held ?? Array.Empty<HeldElement>()));
            // Equality is checked before the timing rules, so an identical report is withheld
            // however old the last one is. Its send time is then left as it was.
            if (_lastSent == report)
            {
                return null;
            }

            // This is read only once a report is known to differ, and it is the time the interval
            // is measured from.
            var now = _clock.Now;
            // Send when the base changed, the pass is quiescent, a failure preceded it, nothing
            // has been sent for this target yet, or at least DrainingInterval has passed since the
            // last report.
            if (!(baseChanged || quiescent || recovering
                || _lastSent is null || now - _lastSentAt >= DrainingInterval))
            {
                return null;
            }
            return Sent(report, now);
        }

        /// <summary>
        /// The report for a pass that could not settle. A failure always goes out and always
        /// states where this base stands now — the remaining count and the holds — so the caller
        /// learns from it what the pass cost instead of holding its own quiet frame against it.
        /// </summary>
        public ApplyProgress? AfterFailedPass(
            ApplyReportTarget? target,
            string baseHash,
            int pending,
            IReadOnlyList<HeldElement> held,
            NativeOperationHoldNotice hold,
            DateTimeOffset failedAt)
        {
            ArgumentNullException.ThrowIfNull(baseHash);
            ArgumentNullException.ThrowIfNull(held);
            ArgumentNullException.ThrowIfNull(hold);

            if (target is null)
            {
                return null;
            }
            Track(target.Value, baseHash);
            // Incremented after Track, so the first failure on a new base or target reports 1. Two
            // failures in a row on one base report 2, and a settled pass resets the count to 0.
            _failedPasses++;

            var failure = new ApplyFailure(
                _failedPasses,
                hold.Reason.ToString(),
                new NativeHoldState(DocumentWriteHold.None, hold).Message,
                failedAt,
                ApplyFailure.BoundedDetail(hold.Detail));
            // A failure report is always quiescent and keeps the applied count earned so far on
            // this base.
            var report = new ApplyProgress(baseHash, pending, _applied, Quiescent: true, new HeldSet(held), failure);
            // Failures skip the equality and interval checks. Recording this report also means the
            // next settled pass differs from it, since that one carries no failure.
            return Sent(report, _clock.Now);
        }

        /// <summary>
        /// The report to send after a pass that could not settle because Revit's import boundary
        /// refused the /import frame before any write was admitted. The base it names is the one
        /// a prior report already established for this target, or empty when there is none.
        /// </summary>
        public ApplyProgress? AfterFailedImport(
            ApplyReportTarget? target,
            int pending,
            IReadOnlyList<HeldElement> held,
            NativeOperationHoldNotice hold,
            DateTimeOffset failedAt)
        {
            // The tracked base is reused only for the same target. Any other target gets an empty
            // base, which Track then treats as a new base, resetting the counts.
            var activeBaseHash = target == _target ? _baseHash ?? string.Empty : string.Empty;
            return AfterFailedPass(target, activeBaseHash, pending, held, hold, failedAt);
        }

        private bool Track(ApplyReportTarget target, string baseHash)
        {
            // Clearing _baseHash makes every non-null base differ on the next compare, so a new
            // target always counts as a base change.
            if (target != _target)
            {
                _target = target;
                _baseHash = null;
                _lastSent = null;
                _lastSentAt = default;
            }
            // Hashes are compared ordinally; any difference in case or characters is a new base.
            if (string.Equals(baseHash, _baseHash, StringComparison.Ordinal))
            {
                return false;
            }
            _baseHash = baseHash;
            // Counts belong to one base and start again from zero when it changes.
            _applied = 0;
            _failedPasses = 0;
            return true;
        }

        private ApplyProgress Sent(ApplyProgress report, TimeSpan now)
        {
            _lastSent = report;
            // This is the only place the interval's starting point moves; withheld reports leave
            // it alone.
            _lastSentAt = now;
            return report;
        }

        /// <summary>
        /// Whether an op wrote the model this apply ends in — an applied edit or an import or
        /// placement, not the bookkeeping (a record, a delete of its own, or a diagnostic). The
        /// distinction matters to a last-write-wins caller: a run of nothing but check writings
        /// echoed while the member was not watching, and re-running it is idempotent, so clearing
        /// the whole run on it would blame a write this apply never made. A hash that moved with
        /// no import accounts for the move as an anonymous write; <c>forward_apply</c> reports
        /// <c>crash_recovered</c> from the same observation through the pass result.
        /// </summary>
        /// <remarks>
        /// Named for what the caller is told, not for which ops feed it today: an imported RVT
        /// document is, today, what makes every count of applied edits stand for zero — the
        /// request-import response carries the element table and the hash, no ops array, so
        /// <see cref="AppliedElement.Op"/> is <see cref="ApplyOp.Skipped"/> for every element it
        /// lists — but the response a plugin sends back carries an <c>applied_count</c> computed
        /// right here. A rename to "counts work the pass did" would drift to claiming a number
        /// some pass arms never produce; spelling out "the arms that write the document THIS
        /// apply ends in" is how finishing the import into reading states the rule it changes,
        /// rather than changing it under the next reader.
        /// </remarks>
        public static bool IsHostWrite(ApplyOp op) =>
            op is ApplyOp.Created or ApplyOp.Updated or ApplyOp.Recreated;

        /// <summary>
        /// Held elements are sent by name only when NamesItsHeldElements holds; otherwise Held is
        /// null and only Blocked carries the count.
        /// </summary>
        public static HostApplyProgressEvent Build(ApplyProgress progress)
        {
            var evt = new HostApplyProgressEvent
            {
                Actor = "automation",
                Reason = "forward_apply",
                Payload = new HostApplyProgressPayload
                {
                    BaseHash = progress.BaseHash,
                    Pending = progress.Pending,
                    Applied = progress.Applied,
                    Blocked = progress.Blocked,
                    // NamesItsHeldElements doubles as "the handler counted what this pass held" —
                    // held elements that exist but were never counted send neither list nor count,
                    // which a caller using quiescent as its only settled signal cannot tell from a
                    // pass with nothing held, and Blocked reads zero either way.
                    Held = !progress.NamesItsHeldElements
                        ? null
                        : progress.Held.Elements.Select(static element => new HostHeldElement
                        {
                            Name = element.Name,
                            InRevit = element.InRevit,
                        }).ToList(),
                    Quiescent = progress.Quiescent,
                    Failure = progress.Failure is null ? null : new HostApplyFailure
                    {
                        FailedPasses = progress.Failure.FailedPasses,
                        Hold = progress.Failure.Hold,
                        Message = progress.Failure.Message,
                        Detail = ApplyFailure.BoundedDetail(progress.Failure.Detail),
                        FailedAt = progress.Failure.FailedAt.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                    },
                },
            };
            return evt;
        }
    }
}
