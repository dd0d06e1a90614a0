using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RevitAddin.Core
{
    /// <summary>
    /// Single worker thread, owned by the add-in, that drains the queue of
    /// <see cref="SendItem"/>s in order. Human edits are never evicted: a failed
    /// one is retried with a growing backoff, or retained and resent in order once
    /// the server answers again. Best-effort items may be evicted or dropped when
    /// the queue is full.
    /// </summary>
    public sealed class BackgroundSender : IDisposable
    {
        /// <summary>
        /// Largest wait between attempts of one retained human edit. The wait
        /// doubles on each consecutive retry from the default 200 ms, capped here --
        /// see <see cref="Requeue"/>.
        /// </summary>
        private static readonly TimeSpan MaxRequeueBackoff = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Poll interval while waiting for outstanding resends to settle.
        /// </summary>
        private static readonly TimeSpan ResendSettledPollInterval = TimeSpan.FromMilliseconds(50);

        private readonly object _gate = new object();
        private readonly LinkedList<SendItem> _queue = new LinkedList<SendItem>();
        private readonly int _capacity;
        private readonly Action<string>? _log;

        private readonly SemaphoreSlim _signal = new SemaphoreSlim(0);
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly System.Action<string>? _warn;
        private readonly System.Action<HumanEditTicket>? _humanEditDelivered;
        private readonly System.Action<HumanEditTicket>? _humanEditDidNotLand;
        private readonly System.Action<SendItem>? _resentHumanEditDelivered;
        private readonly RetainedHumanEdits _retained = new RetainedHumanEdits();
        private readonly System.Func<SyncHalt> _humanChannelHalt;
        private readonly System.Func<bool> _wireSchemaMismatched;
        private readonly System.Func<bool> _humanDeliveryHeld;
        private readonly System.Action<int>? _retainedEditsWaiting;
        private readonly System.TimeSpan _requeueBackoff;
        private readonly int _maxHumanAttempts;

        /// <summary>
        /// How many live resends the retained edits are allowed to run with nothing
        /// landing, before the sender stops resending them after each delivery
        /// and only reports them (see <see cref="ResendRetainedAfterADelivery"/>).
        /// </summary>
        private const int MaxLiveResendsWithoutProgress = 3;

        /// <summary>
        /// Consecutive live resends run with no retained edit landing. A reconcile
        /// request or a Resume resets it.
        /// </summary>
        private int _liveResendsWithoutProgress;

        /// <summary>
        /// Whether <see cref="ReportRetainedEditsWaiting"/> has fired this session.
        /// </summary>
        private bool _retainedEditsReported;

        private Thread? _thread;
        private volatile bool _running;
        private volatile bool _disposed;

        private bool _sendingHuman;
        private bool _humanSendInFlight;
        private SendItem? _heldHumanAwaitingRetry;
        private SendItem? _dequeuedHuman;
        private SendItem? _takenOverByFlush;
        private int _heldHumanGeneration;
        private int _discardGeneration;
        private bool _flushingHuman;

        /// <summary>
        /// Opens the sender with its optional diagnostic, retry and halt callbacks.
        /// </summary>
        /// <param name="capacity">Total queue capacity shared by both priorities.</param>
        /// <param name="log">Optional diagnostic sink.</param>
        /// <param name="requeueBackoff">
        /// Base wait between attempts of one retained human edit. It doubles on
        /// each consecutive retry, from this value up to a fixed cap, so a
        /// request that always times out cannot keep the worker hammering the
        /// server.
        /// </param>
        /// <param name="maxHumanAttempts">
        /// Upper bound on attempts of one human edit. Once it has failed this
        /// many times it is retained and the worker continues with the edits
        /// behind it.
        /// </param>
        /// <param name="clock">
        /// Bounds how long a flush waits for one in-flight send; the system
        /// clock when omitted.
        /// </param>
        /// <param name="retainedEditsWaiting">
        /// Reports, once per session, that human edits are retained and nothing
        /// has retried them for a while.
        /// </param>
        /// <param name="humanEditDidNotLand">
        /// Called when a human edit reaches a conclusion other than delivery --
        /// a discard, a refusal, or an abandonment on shutdown.
        /// <paramref name="humanEditDelivered"/> covers only the other outcome.
        /// </param>
        public BackgroundSender(
            int capacity,
            Action<string>? log = null,
            TimeSpan? requeueBackoff = null,
            int maxHumanAttempts = 20,
            IClock? clock = null,
            Action<string>? warn = null,
            Action<HumanEditTicket>? humanEditDelivered = null,
            Action<SendItem>? resentHumanEditDelivered = null,
            Func<SyncHalt>? humanChannelHalt = null,
            Action<int>? retainedEditsWaiting = null,
            Action<HumanEditTicket>? humanEditDidNotLand = null,
            Func<bool>? wireSchemaMismatched = null,
            Func<bool>? humanDeliveryHeld = null)
        {
            // The capacity must be positive.
            if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
            _capacity = capacity;
            _log = log;
            // Retry and concluding input misses are what an operator needs when
            // something fails, so they go to the operational sink regardless of
            // the verbose-log gate -- a gated log would hide them in release.
            _warn = warn ?? log;
            _humanEditDelivered = humanEditDelivered;
            _humanEditDidNotLand = humanEditDidNotLand;
            _resentHumanEditDelivered = resentHumanEditDelivered;
            // When no callbacks are given, the human channel is never halted and delivery is never
            // held.
            _humanChannelHalt = humanChannelHalt ?? (() => SyncHalt.None);
            _wireSchemaMismatched = wireSchemaMismatched ?? (() => false);
            _humanDeliveryHeld = humanDeliveryHeld ?? (() => false);
            _retainedEditsWaiting = retainedEditsWaiting;
            // Without a value the base is 200 ms, the figure MaxRequeueBackoff's summary
            // describes.
            _requeueBackoff = requeueBackoff ?? System.TimeSpan.FromMilliseconds(200);
            // At least one attempt is required, because Requeue compares attempts counted from 1
            // against this.
            if (maxHumanAttempts <= 0) throw new ArgumentOutOfRangeException(nameof(maxHumanAttempts));
            _maxHumanAttempts = maxHumanAttempts;
            _clock = clock ?? new SystemClock();
        }

        /// <summary>
        /// Clock that bounds a flush's wait for a send already in flight.
        /// </summary>
        private readonly IClock _clock;

        /// <summary>
        /// Poll interval while waiting for the worker's in-flight human send to
        /// return.
        /// </summary>
        private static readonly TimeSpan HeldSendPollInterval = System.TimeSpan.FromMilliseconds(20);

        /// <summary>
        /// Current number of queued items (both priorities).
        /// </summary>
        public int QueuedCount
        {
            get { lock (_gate) return _queue.Count; }
        }

        /// <summary>
        /// Whether any human edit is queued, being sent, or being flushed. Lets
        /// the entry gate skip the flush round trip when the person made no edit
        /// since the last sync.
        /// </summary>
        public bool HasQueuedHuman
        {
            get { lock (_gate) { return HasQueuedHumanLocked; } }
        }

        /// <summary>
        /// Whether flushing could deliver a human edit. A retained edit counts,
        /// not only one queued or mid-send -- retained edits are the ones
        /// <see cref="ResendRetained"/> must move.
        /// </summary>
        public bool HasUnsentHuman
        {
            get { lock (_gate) { return HasQueuedHumanLocked || _retained.Count > 0; } }
        }

        /// <summary>
        /// Called whenever the set of unsent human edits may have changed -- an
        /// edit was queued, concluded, flushed or discarded.
        /// </summary>
        public System.Action? UnsentHumanChanged { get; set; }

        private bool HasQueuedHumanLocked => _sendingHuman || _flushingHuman || FirstOfPriority(SendPriority.Human) != null;

        /// <summary>
        /// Starts the background worker thread.
        /// </summary>
        public void Start()
        {
            // A second Start is ignored while a thread exists.
            if (_thread != null) return;
            _running = true;
            _thread = new Thread(Loop) { IsBackground = true, Name = "FennoRa-BackgroundSender" };
            _thread.Start();
        }

        /// <summary>
        /// Enqueues an item, applying the overflow policy: when full, evict the
        /// oldest best-effort item to admit; if none is queued, a best-effort item
        /// is dropped rather than evicting a human edit. Human edits are never
        /// evicted.
        /// </summary>
        public void Enqueue(SendItem item)
        {
            System.ArgumentNullException.ThrowIfNull(item);
            bool queued = TryEnqueue(item);
            if (!queued)
            {
                // TryEnqueue returns false only after Dispose, so a human edit offered then is
                // concluded as abandoned.
                if (item.Priority == SendPriority.Human) LogAbandonedOnShutdown(item);
                return;
            }
            // Tell the owner one human edit is now unsent.
            if (item.Priority == SendPriority.Human) UnsentHumanChanged?.Invoke();
        }

        private bool TryEnqueue(SendItem item)
        {
            lock (_gate)
            {
                if (_disposed) return false;

                // The capacity counts both priorities, and admitting a human edit can push Count
                // past it.
                if (_queue.Count >= _capacity)
                {
                    // A human edit is never refused. When the queue is full, evict
                    // the oldest queued BEST-EFFORT item to admit it; only if none
                    // exists do we tolerate a temporary overshoot rather than drop
                    // or reorder a person's edit.
                    var oldest = FirstOfPriority(SendPriority.BestEffort);
                    if (oldest != null)
                    {
                        _queue.Remove(oldest);
                        _log?.Invoke("[sender] evicted best-effort '" + oldest.Value.Description + "' under pressure");
                    }
                    else if (item.Priority == SendPriority.BestEffort)
                    {
                        // Only best-effort overflow may be dropped; human edits are kept.
                        _log?.Invoke("[sender] dropped best-effort '" + item.Description +
                                     "' (queue full of human edits)");
                        // A dropped best-effort item still returns true. Only a refusal after
                        // disposal is reported as abandoned.
                        return true;
                    }
                    else
                    {
                        // Controlled overshoot for a human edit: more than the
                        // stated normal capacity may be held briefly so nothing a
                        // person did is lost.
                        _log?.Invoke("[sender] over capacity retaining human edit '" + item.Description + "'");
                    }
                }

                _queue.AddLast(item);
                // One permit per queued item wakes the worker.
                _signal.Release();
                return true;
            }
        }

        /// <summary>
        /// Synchronously sends every retained and queued human edit on the
        /// caller's thread, oldest first, after waiting (within the budget) for
        /// the worker's human send in flight to return. Each edit that cannot be
        /// delivered -- the wait expired, the budget was spent, or the send failed
        /// or timed out -- is retained and returned in queue order rather than
        /// being lost or reordered.
        ///
        /// <para>Human edits only: best-effort items are left for the worker.
        /// Each edit is individually timed out.</para>
        /// </summary>
        public IReadOnlyList<SendItem> FlushHuman(TimeSpan perItemTimeout, TimeSpan? totalBudget = null)
        {
            // Takes the smaller of the two. A 2 s budget with a 5 s per-item timeout limits the
            // wait for the worker's send to 2 s.
            var limit = totalBudget is { } budget && budget < perItemTimeout ? budget : perItemTimeout;
            System.TimeSpan start;
            bool canFlush;
            System.Collections.Generic.List<SendItem> humans;
            lock (_gate)
            {
                start = _clock.Now;
                // Runs under _gate, but Monitor.Wait inside releases the lock while it waits. The
                // worker can therefore finish SendOnce and pulse. On return the lock is held
                // again, and nothing can be dequeued between this check and the takes below.
                canFlush = WaitForTheHeldHumanSend(start, limit);
                humans = _retained.TakeAll();
                humans.AddRange(TakeQueuedHumans());
                // The wait expired, so the worker's send may still land later. Queued human edits
                // are not sent past it. They join the retained set behind the already-retained
                // ones, oldest first, and wait for a resend.
                if (!canFlush)
                {
                    _retained.InsertOldest(humans);
                }
                else
                {
                    // The worker's failed edit is waiting out its backoff. Its generation still
                    // matching means no discard has happened since it was dequeued. The flush
                    // sends it first because it is the oldest edit. Bumping _discardGeneration
                    // makes the worker's Requeue see a mismatch and drop its retry.
                    // _takenOverByFlush stops DropRetry from concluding the edit as discarded,
                    // since the flush now owns its outcome.
                    var held = _heldHumanAwaitingRetry;
                    if (held != null && _heldHumanGeneration == _discardGeneration)
                    {
                        humans.Insert(0, held);
                        _heldHumanAwaitingRetry = null;
                        _takenOverByFlush = held;
                        _discardGeneration++;
                        _sendingHuman = false;
                    }
                }
                // Taken edits are out of both the queue and the retained set while they are sent.
                // This flag keeps HasQueuedHuman true until the finally clears it.
                if (canFlush && humans.Count > 0) _flushingHuman = true;
            }
            if (!canFlush)
            {
                WarnRetained(humans, $"the worker's earlier human send did not return within {limit}, and " +
                                     "sending past it could reorder the person's edits");
                return humans;
            }
            try
            {
                return FlushHumansLocked(humans, start, perItemTimeout, totalBudget);
            }
            finally
            {
                // The flag is cleared before the owner is notified, so a handler reading
                // HasQueuedHuman sees the settled state.
                lock (_gate) { _flushingHuman = false; }
                if (humans.Count > 0) UnsentHumanChanged?.Invoke();
            }
        }

        private System.Collections.Generic.List<SendItem> FlushHumansLocked(
            System.Collections.Generic.List<SendItem> humans, System.TimeSpan start,
            System.TimeSpan perItemTimeout, System.TimeSpan? totalBudget)
        {
            var leftover = new RetainedHumanEdits();
            string? firstFailure = null;
            for (int i = 0; i < humans.Count; i++)
            {
                // A hold in force at an item BOUNDARY: sending past a hold turns
                // its refusal into a delivered write, so the remainder is retained.
                if (RetainHeldFlush(humans, i, leftover, out var holdReason) is { } retained)
                {
                    WarnRetained(retained, holdReason!);
                    return retained;
                }
                var item = humans[i];
                // Without a total budget, remaining is always perItemTimeout and never reaches
                // zero. With a 10 s budget, 7 s spent and a 5 s per-item timeout, this edit gets 3
                // s.
                var remaining = (totalBudget is { } flushBudget ? flushBudget - (_clock.Now - start) : perItemTimeout);
                var timeout = remaining < perItemTimeout ? remaining : perItemTimeout;
                // Once the budget is spent, every later edit is retained without being tried, so
                // their order is kept.
                if (remaining <= System.TimeSpan.Zero)
                {
                    firstFailure ??= $"the flush total budget ({totalBudget}) is spent";
                    leftover.Add(item);
                    continue;
                }
                if (leftover.Blocks(item))
                {
                    // An earlier edit in this flush is still retained against the
                    // same objects, so sending past it would reorder them.
                    leftover.Add(item);
                    continue;
                }
                try
                {
                    // The token cancels after the timeout. The resulting
                    // OperationCanceledException falls to the catch below, so a timed-out edit is
                    // retained like a failed one.
                    using var cts = new CancellationTokenSource(timeout);
                    var result = item.SendAsync(cts.Token).GetAwaiter().GetResult();
                    if (result.Outcome == SendOutcome.Refused)
                    {
                        // The server already returned its verdict, so the same
                        // request would be refused again.
                        WarnRefused(item, result);
                    }
                    else if (result.Outcome == SendOutcome.Retry)
                    {
                        // The server never got the edit, so the entry gate must
                        // not treat it as sent.
                        firstFailure ??= $"'{item.Description}' was not delivered ({result.Reason})";
                        leftover.Add(item);
                    }
                    else
                    {
                        // A flush can be the only send a retained edit gets, so
                        // its delivery is reported like the worker's.
                        ReportDelivered(item);
                    }
                }
                catch (Exception ex)
                {
                    firstFailure ??= $"the send of '{item.Description}' failed ({ex.Message})";
                    leftover.Add(item);
                }
            }
            var unsent = leftover.TakeAll();
            if (unsent.Count > 0)
            {
                // Leftovers go in ahead of anything retained while the flush ran, because they are
                // older.
                lock (_gate) { _retained.InsertOldest(unsent); }
                WarnRetained(unsent, firstFailure + ", and every later edit it holds back");
            }
            return unsent;
        }

        /// <summary>
        /// Moves every retained human edit back onto the queue, oldest first and
        /// ahead of every later human edit, so the worker sends it again.
        /// Returns the number moved, 0 when nothing was retained, delivery is
        /// held, or the channel is halted.
        /// </summary>
        public int ResendRetained()
        {
            // A halted channel returns before the budget is restored, so the live-resend count and
            // the report flag are left as they were.
            if (HumanChannelHalted) return 0;
            // A deliberate resend -- a reconcile request, a Resume -- resets the
            // count of live resends that ran with nothing to show for them.
            RestoreLiveResendBudget();
            return Resend("a reconcile request, a Resume or a Check");
        }

        /// <summary>
        /// Number of human edits currently retained unsent.
        /// </summary>
        public int RetainedCount
        {
            get { lock (_gate) { return _retained.Count; } }
        }

        /// <summary>
        /// The current halt of the human channel, as reported by the owner.
        /// </summary>
        public SyncHalt HumanChannelHalt => _humanChannelHalt();

        private bool HumanChannelHalted => _humanChannelHalt() != SyncHalt.None;

        private string? HumanDeliveryHoldReasonLocked
        {
            get
            {
                // A wire-schema mismatch is checked first, so its reason is reported even when a
                // recovery hold is also up.
                if (_wireSchemaMismatched()) return "the server's wire schema does not match this add-in's; edits wait for a matching handshake";
                if (!_humanDeliveryHeld()) return null;
                return "document recovery has not established a safe destination for these edits";
            }
        }

        /// <summary>
        /// One edit's pass through a flush's gate. When a delivery hold is in
        /// force, retains the flush's leftover and every edit from
        /// <paramref name="index"/> on, and returns them with the hold's reason;
        /// otherwise returns null. The hold is re-checked per item, so a hold that
        /// opens mid-flush stops the flush at its next edit.
        /// </summary>
        private System.Collections.Generic.List<SendItem>? RetainHeldFlush(
            System.Collections.Generic.List<SendItem> humans, int index, RetainedHumanEdits leftover, out string? reason)
        {
            lock (_gate)
            {
                // This runs once per edit, so a hold that starts mid-flush retains this edit and
                // every later one.
                reason = HumanDeliveryHoldReasonLocked;
                if (reason is null) return null;
                var retained = leftover.TakeAll();
                // This edit and every later one in the flush go after the leftover, keeping flush
                // order.
                retained.AddRange(humans.GetRange(index, humans.Count - index));
                _retained.InsertOldest(retained);
                return retained;
            }
        }

        /// <summary>
        /// Whether the human edit with this operation id is retained, or queued
        /// behind a retained edit on the same elements.
        /// </summary>
        public bool WaitsForAResend(string operationId)
        {
            System.ArgumentException.ThrowIfNullOrEmpty(operationId);
            lock (_gate)
            {
                // A retained match answers at once. Otherwise the first queued human edit with
                // this id decides, depending on whether a retained edit blocks it.
                if (_retained.Any(item => HasOperationId(item, operationId))) return true;
                for (var node = _queue.First; node != null; node = node.Next)
                {
                    if (node.Value.Priority != SendPriority.Human || !HasOperationId(node.Value, operationId)) continue;
                    return _retained.Blocks(node.Value);
                }
                return false;
            }
        }

        private static bool HasOperationId(SendItem item, string operationId) =>
            string.Equals(item.CurrentOperationId?.Invoke(), operationId, StringComparison.Ordinal);

        private void RestoreLiveResendBudget()
        {
            lock (_gate)
            {
                _liveResendsWithoutProgress = 0;
                _retainedEditsReported = false;
            }
        }

        /// <summary>
        /// Reports, once until reset, that human edits are retained and waiting
        /// for a resend.
        /// </summary>
        private void ReportRetainedEditsWaiting()
        {
            int count;
            bool resendsStopped;
            lock (_gate)
            {
                // The report fires at most once until a delivered resend or
                // RestoreLiveResendBudget clears the flag, and never when nothing is retained.
                if (_retainedEditsReported || _retained.Count == 0) return;
                _retainedEditsReported = true;
                count = _retained.Count;
                resendsStopped = _liveResendsWithoutProgress >= MaxLiveResendsWithoutProgress;
            }
            _warn?.Invoke(resendsStopped
                ? $"[sender] {count} human edit(s) are retained, and the live resends stopped after {MaxLiveResendsWithoutProgress} tries without one landing; Reconnect, Resume, or Check on the " +
                  "recovery card resends them"
                : $"[sender] {count} human edit(s) are retained; the next delivered send, a Reconnect, a Resume, or " +
                  "Check on the recovery card resends them");
            // Exceptions from the owner's callback are logged and contained so they cannot break
            // the worker loop.
            try { _retainedEditsWaiting?.Invoke(count); }
            catch (Exception ex) { _warn?.Invoke("[sender] the retained-edits notice threw: " + ex.Message); }
        }

        /// <summary>
        /// A delivered send shows the server answers: resends the retained edits,
        /// unless a resend is still outstanding, delivery is held, or the live
        /// resends ran out without one landing -- then it only reports them.
        /// </summary>
        private void ResendRetainedAfterADelivery()
        {
            if (HumanChannelHalted) return;
            bool resendsStopped;
            lock (_gate)
            {
                // Returning while a resend is outstanding keeps two resends from interleaving the
                // same edits.
                if (_retained.Count == 0 || HasResendOutstandingLocked() || HumanDeliveryHoldReasonLocked != null) return;
                resendsStopped = _liveResendsWithoutProgress >= MaxLiveResendsWithoutProgress;
                // The count grows only when a resend actually runs. At
                // MaxLiveResendsWithoutProgress resends stop, and only the once-per-session report
                // remains.
                if (!resendsStopped) _liveResendsWithoutProgress++;
            }
            if (resendsStopped)
            {
                ReportRetainedEditsWaiting();
                return;
            }
            Resend("a delivered send showed the server answers");
        }

        private int Resend(string why)
        {
            System.Collections.Generic.List<SendItem> resent;
            lock (_gate)
            {
                if (_disposed || _retained.Count == 0 || HumanDeliveryHoldReasonLocked != null) return 0;
                resent = _retained.TakeAll();
                // The anchor is looked up once. Inserting each edit just before it keeps them
                // oldest first. For example, retained A, B with queue X gives A, X, then A, B, X.
                var anchor = FirstOfPriority(SendPriority.Human);
                foreach (var item in resent)
                {
                    // Attempts restarts at 0 so a resent edit gets the full retry allowance.
                    // Resent makes a refusal conclude as Lost rather than Refused. It also lets a
                    // delivery reset the live-resend count.
                    var again = item with { Attempts = 0, Resent = true };
                    if (anchor != null)
                    {
                        _queue.AddBefore(anchor, again);
                    }
                    else
                    {
                        _queue.AddLast(again);
                    }
                }
                // This releases one permit per queued item, which can be more than were added. A
                // spare permit only costs the worker a pass that finds nothing and continues.
                _signal.Release(_queue.Count);
            }
            _log?.Invoke($"[sender] resending {resent.Count} retained human edit(s) ({why}), oldest first, ahead of every later " +
                         $"human edit: {Named(resent)}");
            return resent.Count;
        }

        /// <summary>
        /// Completes once no resent edit is queued or being sent.
        /// </summary>
        public async Task WhenResendSettledAsync(CancellationToken cancellationToken)
        {
            // After Dispose, HasResendOutstanding is false, so this completes. Cancellation ends
            // the wait with an exception from Task.Delay.
            while (HasResendOutstanding())
            {
                await Task.Delay(ResendSettledPollInterval, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Whether a resent edit is still outstanding -- being sent, or queued.
        /// </summary>
        private bool HasResendOutstanding()
        {
            lock (_gate)
            {
                return !_disposed && HasResendOutstandingLocked();
            }
        }

        private bool HasResendOutstandingLocked()
        {
            // A resent edit the worker has dequeued is no longer in the queue, so it is checked
            // separately.
            if (_sendingHuman && _dequeuedHuman is { Resent: true }) return true;
            for (var node = _queue.First; node != null; node = node.Next)
            {
                if (node.Value.Resent) return true;
            }
            return false;
        }

        private void WarnRetained(System.Collections.Generic.IReadOnlyList<SendItem> retained, string reason)
        {
            _warn?.Invoke(
                $"[sender] flush retained {retained.Count} human edit(s) unsent — {reason}: {Named(retained)}");
        }

        private static string Named(System.Collections.Generic.IEnumerable<SendItem> items) =>
            string.Join(", ", System.Linq.Enumerable.Select(items, item => "'" + item.Description + "'"));

        /// <summary>
        /// Copies the current queue contents in order, front first. Holds the
        /// queue lock only to copy, so it never blocks the worker's sends.
        /// </summary>
        public IReadOnlyList<SendItem> Snapshot()
        {
            lock (_gate) return new System.Collections.Generic.List<SendItem>(_queue);
        }

        /// <summary>
        /// Blocks until the worker's human send in flight has returned, or until
        /// <paramref name="limit"/> is spent -- the caller holds the queue lock.
        /// Returning early would let the flush send ahead of the edit in flight.
        /// </summary>
        private bool WaitForTheHeldHumanSend(System.TimeSpan start, System.TimeSpan limit)
        {
            while (_humanSendInFlight)
            {
                var remaining = limit - (_clock.Now - start);
                if (remaining <= System.TimeSpan.Zero) return false;
                // Monitor.Wait needs _gate held by the caller and gives it up while waiting.
                // SendOnce's PulseAll wakes it early. The 20 ms slices make the clock-based limit
                // get rechecked even when no pulse comes.
                System.Threading.Monitor.Wait(_gate, remaining < HeldSendPollInterval
                    ? remaining : HeldSendPollInterval);
            }
            return true;
        }

        private System.Collections.Generic.List<SendItem> TakeQueuedHumans()
        {
            var result = new System.Collections.Generic.List<SendItem>();
            // next is read before Remove, because removing a node clears its links.
            for (var node = _queue.First; node != null;)
            {
                var next = node.Next;
                if (node.Value.Priority == SendPriority.Human)
                {
                    result.Add(node.Value);
                    _queue.Remove(node);
                }
                node = next;
            }
            return result;
        }

        private System.Collections.Generic.List<SendItem> HoldBackUntilASendableItem(bool deliveryHeld)
        {
            var heldBack = new System.Collections.Generic.List<SendItem>();
            while (true)
            {
                var next = _queue.First;
                // A human edit at the front is retained while delivery is held,
                // or while a retained edit on the same elements sits ahead of it.
                if (next is null || next.Value.Priority != SendPriority.Human || (!deliveryHeld && !_retained.Blocks(next.Value))) break;
                _queue.RemoveFirst();
                _retained.Add(next.Value);
                heldBack.Add(next.Value);
            }
            return heldBack;
        }

        private System.Collections.Generic.LinkedListNode<SendItem>? FirstOfPriority(SendPriority priority)
        {
            for (var node = _queue.First; node != null; node = node.Next)
            {
                if (node.Value.Priority == priority) return node;
            }
            return null;
        }

        private void Loop()
        {
            while (_running)
            {
                // One release signal per item. On cancellation or disposal,
                // Wait throws -- the only exits from this loop.
                try { _signal.Wait(_cts.Token); }
                catch (OperationCanceledException) { break; }
                catch (ObjectDisposedException) { break; }

                SendItem? item;
                int dequeuedGeneration;
                System.Collections.Generic.List<SendItem> heldBack;
                string? holdReason;
                lock (_gate)
                {
                    // While a delivery hold (schema hold or recovery hold) is up,
                    // human edits at the front are retained rather than sent or
                    // lost. One that conflicts with a retained edit on the same
                    // elements waits behind it too: sending it could otherwise
                    // put it ahead of the retry.
                    bool deliveryHeld;
                    (deliveryHeld, holdReason) = HumanDeliveryHoldReasonLocked is { } heldReason
                        ? (true, heldReason) : (false, null);
                    heldBack = HoldBackUntilASendableItem(deliveryHeld);
                    item = _queue.First?.Value;
                    // The generation is captured under the same lock as the dequeue. Any discard
                    // or flush takeover after this point shows up as a mismatch in Requeue.
                    dequeuedGeneration = _discardGeneration;

                    if (item != null)
                    {
                        _queue.RemoveFirst();
                        // _humanSendInFlight is what a flush waits on. It is cleared in SendOnce
                        // as soon as the send returns, not here.
                        _sendingHuman = item.Priority == SendPriority.Human;
                        _humanSendInFlight = _sendingHuman;
                        _dequeuedHuman = _sendingHuman ? item : null;
                        _heldHumanGeneration = dequeuedGeneration;
                    }
                }

                if (heldBack.Count > 0)
                {
                    _warn?.Invoke(holdReason != null
                        ? $"[sender] held {heldBack.Count} human edit(s) unsent — {holdReason}: {Named(heldBack)}"
                        : $"[sender] held {heldBack.Count} human edit(s) behind a retained edit on the same elements; they are " +
                          $"resent in order after the next delivered send, or on Reconnect: {Named(heldBack)}");
                }

                // Permits outlive their items when an item is evicted, discarded, flushed or held
                // back. Such a pass finds nothing and waits again.
                if (item == null) continue;
                try
                {
                    var result = SendOnce(item);
                    if (item.Priority == SendPriority.Human) ConcludeHumanAttempt(item, dequeuedGeneration, result);
                    // A delivered send means the server is reachable again: when
                    // retained edits are waiting, resend them now, in order,
                    // rather than leaving them for a reconcile request that never
                    // arrives.
                    if (result.Outcome == SendOutcome.Delivered) ResendRetainedAfterADelivery();
                }
                catch (OperationCanceledException) when (_cts.IsCancellationRequested)
                {
                    // Graceful shutdown interrupted an in-flight send.
                    LogAbandonedOnShutdown(item);
                    break;
                }
                catch (Exception ex)
                {
                    // Never crash silently.
                    _log?.Invoke("[sender] send '" + item.Description + "' threw (continuing): " + ex.Message);
                    // The throw -- most plausibly the send timeout on a
                    // stalled connection -- is not a conclusion, so a human edit
                    // is retried.
                    if (item.Priority == SendPriority.Human) Requeue(item, dequeuedGeneration, ex.Message);
                }
                finally
                {
                    lock (_gate)
                    {
                        // _humanSendInFlight was already cleared in SendOnce, but _sendingHuman
                        // stays true through Requeue's backoff wait. During that wait a flush may
                        // take the edit via _heldHumanAwaitingRetry while HasQueuedHuman still
                        // reports it. Both flags are cleared only here, after the retry decision
                        // is made.
                        _sendingHuman = false;
                        _dequeuedHuman = null;
                    }
                    if (item.Priority == SendPriority.Human) UnsentHumanChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// One send. Once it returns or throws, clears the in-flight flag under
        /// the queue lock and wakes a waiting flush; a human edit that did not
        /// get through is recorded as awaiting its retry.
        /// </summary>
        private SendResult SendOnce(SendItem item)
        {
            SendResult? result = null;
            try
            {
                result = item.SendAsync(_cts.Token).GetAwaiter().GetResult();
                return result;
            }
            finally
            {
                lock (_gate)
                {
                    _humanSendInFlight = false;
                    // A null result means SendAsync threw. Both a throw and a Retry mark a human
                    // edit as awaiting its retry, which is what a flush may take over. Any other
                    // outcome clears the mark.
                    var failed = item.Priority == SendPriority.Human &&
                                 (result == null || result.Outcome == SendOutcome.Retry);
                    _heldHumanAwaitingRetry = failed ? item : null;
                    // This wakes a flush blocked in WaitForTheHeldHumanSend.
                    System.Threading.Monitor.PulseAll(_gate);
                }
            }
        }

        /// <summary>
        /// Acts on the outcome of one human send: retry, refusal or delivery.
        /// </summary>
        private void ConcludeHumanAttempt(SendItem item, int generation, SendResult result)
        {
            switch (result.Outcome)
            {
                case SendOutcome.Retry:
                    Requeue(item, generation, result.Reason);
                    break;
                case SendOutcome.Refused:
                    WarnRefused(item, result);
                    break;
                case SendOutcome.Delivered:
                    ReportDelivered(item);
                    break;
            }
        }

        private void WarnRefused(SendItem item, SendResult result)
        {
            // A first refusal is concluded as Refused. A refused resend is concluded as Lost.
            if (!item.Resent)
            {
                _warn?.Invoke($"[sender] server REFUSED human edit '{item.Description}': {result.Reason} — " +
                              "the same request would be refused again, so it is not retried");
                Conclude(item, SendConclusion.Refused);
                return;
            }

            // A resend the server refuses is lost, and naming it a retry
            // misstates what happened.
            _warn?.Invoke($"[sender] server REFUSED the resend of retained human edit '{item.Description}': {result.Reason} — " +
                          "the edit is LOST and is not recovered (#2009); an element it deleted may be re-created by the next forward " +
                          "pass. A 401 or 404 here usually means the session it was made in is gone (a server restart)");
            Conclude(item, SendConclusion.Lost);
        }

        /// <summary>
        /// Reports a human send that reached the server, and for a resent edit
        /// resets the count of live resends without progress.
        /// </summary>
        private void ReportDelivered(SendItem item)
        {
            if (_humanEditDelivered is not null && item.Ticket is { } ticket)
            {
                try { _humanEditDelivered(ticket); }
                catch (Exception ex) { _warn?.Invoke("[sender] delivered hook threw for '" + item.Description + "': " + ex.Message); }
            }
            Conclude(item, SendConclusion.Delivered);
            // Only a delivered resend counts as progress for the live-resend budget.
            if (item.Resent)
            {
                lock (_gate)
                {
                    _liveResendsWithoutProgress = 0;
                    _retainedEditsReported = false;
                }
                if (_resentHumanEditDelivered != null)
                {
                    try { _resentHumanEditDelivered(item); }
                    catch (Exception ex) { _warn?.Invoke("[sender] resent-delivered hook threw for '" + item.Description + "': " + ex.Message); }
                }
            }
        }

        /// <summary>
        /// Settles a human edit's conclusion: every conclusion except a delivery
        /// is reported through the did-not-land callback, and the item's own
        /// conclusion callback is invoked. Other priorities are ignored.
        /// </summary>
        private void Conclude(SendItem item, SendConclusion conclusion)
        {
            if (item.Priority != SendPriority.Human) return;
            // The did-not-land callback is skipped when the item has no ticket. The item's own
            // Concluded callback still runs.
            if (conclusion != SendConclusion.Delivered && _humanEditDidNotLand is not null && item.Ticket is { } ticket)
            {
                try { _humanEditDidNotLand(ticket); }
                catch (Exception ex) { _warn?.Invoke("[sender] did-not-land hook threw for '" + item.Description + "': " + ex.Message); }
            }
            if (item.Concluded == null) return;
            try { item.Concluded(conclusion); }
            catch (Exception ex) { _warn?.Invoke($"[sender] concluding human edit '{item.Description}' ({conclusion}) threw: {ex.Message}"); }
        }

        /// <summary>
        /// Retries a human edit a failed attempt left unsent (human edits are
        /// never dropped). Waits the backoff for its attempt, then -- unless
        /// shutdown began or a flush or discard took it -- re-queues it at the
        /// front of the human edits, or retains it when the channel is halted or
        /// its attempt cap is reached.
        /// </summary>
        private void Requeue(SendItem item, int generation, string lastReason)
        {
            // With the default cap of 20, an edit whose Attempts is 19 reaches 20 here. It is
            // retained at once, without waiting another backoff.
            var attempts = item.Attempts + 1;
            if (attempts >= _maxHumanAttempts)
            {
                // Out of attempts: the edit is retained rather than retried,
                // unless a flush or discard took it while the worker held it.
                bool flushTookOver;
                lock (_gate)
                {
                    _heldHumanAwaitingRetry = null;
                    // A mismatch means a flush or a discard took this edit while the worker held
                    // it. It must then not also be retained, or it would be sent twice or come
                    // back after a discard.
                    flushTookOver = generation != _discardGeneration;
                    // Back into the retained FRONT, ahead of anything retained
                    // meanwhile.
                    if (!flushTookOver) _retained.InsertOldest(new[] { item });
                }
                if (flushTookOver) { DropRetry(item); return; }
                _warn?.Invoke($"[sender] GAVE UP retrying human edit '{item.Description}' after {attempts} attempts — " +
                              $"every attempt failed or timed out (last: {lastReason}); it is retained, and it and every later " +
                              "human edit on the same elements are resent in order after the next delivered send, or on Reconnect");
                ReportRetainedEditsWaiting();
                return;
            }

            // Wait out the backoff first; a flush or discard that happens
            // meanwhile is seen by the generation check below.
            var shuttingDown = _cts.IsCancellationRequested || WaitForShutdown(BackoffFor(attempts));
            // The halt is read after the backoff, so a Pause or Hard Stop that began during the
            // wait retains the retry instead of queueing it.
            var held = HumanChannelHalted;
            bool retainedAhead = false;
            bool flushTookIt = false;
            bool disposedInWait = false;
            lock (_gate)
            {
                _heldHumanAwaitingRetry = null;
                flushTookIt = generation != _discardGeneration;
                // A shutdown is reported as an abandonment only when no flush or discard already
                // owns the edit.
                disposedInWait = !flushTookIt && (shuttingDown || _disposed);
                if (!flushTookIt && !disposedInWait && held)
                {
                    // A halted channel retains the retry rather than queueing it,
                    // so a Resume (or a reconcile request) sends it. Back into the
                    // retained FRONT: a plain retain would order this oldest edit
                    // behind the newer retained edits.
                    _retained.InsertOldest(new[] { item with { Attempts = attempts } });
                }
                else if (!flushTookIt && !disposedInWait)
                {
                    RequeueLocked(item with { Attempts = attempts }, out retainedAhead);
                }
            }
            if (flushTookIt) { DropRetry(item); return; }
            if (disposedInWait) { LogAbandonedOnShutdown(item); return; }
            if (held)
            {
                _warn?.Invoke($"[sender] retained human edit '{item.Description}' (last: {lastReason}): the channel is halted " +
                              "(a Hard Stop, a Pause or a wire-schema hold), so its retry waits; it and every later " +
                              "human edit on the same elements are resent in order on Reconnect or Resume");
                ReportRetainedEditsWaiting();
            }
            else if (retainedAhead)
            {
                _warn?.Invoke($"[sender] retained human edit '{item.Description}' (last: {lastReason}) ahead of the later " +
                              "edits a flush retained on the same elements; they are resent in order after the next delivered send, or on Reconnect");
            }
        }

        /// <summary>
        /// The failed edit goes back to the front of the human segment, unless
        /// a retained edit on the same elements blocks it, in which case it
        /// joins the retained set at its front instead.
        /// </summary>
        private void RequeueLocked(SendItem retry, out bool retainedBehindAFlush)
        {
            retainedBehindAFlush = _retained.Blocks(retry);
            if (retainedBehindAFlush)
            {
                _retained.InsertOldest(new[] { retry });
            }
            else
            {
                var anchor = FirstOfPriority(SendPriority.Human);
                if (anchor != null)
                {
                    _queue.AddBefore(anchor, retry);
                }
                else
                {
                    _queue.AddLast(retry);
                }
            }
            // The permit is released even when the retry joins the retained set.
            _signal.Release();
        }

        private void DropRetry(SendItem item)
        {
            // A flush can take the retained edit while the worker holds it
            // (_heldHumanAwaitingRetry). The flush's outcome is authoritative,
            // so a successful send is not reported here as a dropped edit.
            bool takenOverByFlush;
            lock (_gate)
            {
                // This matches the item the flush took over and clears the mark, so it is consumed
                // only once.
                takenOverByFlush = _takenOverByFlush == item;
                if (takenOverByFlush) _takenOverByFlush = null;
            }
            _log?.Invoke("[sender] dropped retry of '" + item.Description + "' — " + (takenOverByFlush
                ? "a flush took it over"
                : "queued sends were discarded while it was held"));
            if (!takenOverByFlush)
                Conclude(item, SendConclusion.Discarded);
        }

        /// <summary>
        /// Reports an item that reaches shutdown unsent; a human edit is
        /// concluded as abandoned.
        /// </summary>
        private void LogAbandonedOnShutdown(SendItem item)
        {
            if (item.Priority != SendPriority.Human)
            {
                _log?.Invoke($"[sender] shutdown abandoned unsent {item.Priority} send '{item.Description}'");
            }
            else
            {
                _warn?.Invoke($"[sender] shutdown abandoned unsent {item.Priority} send '{item.Description}' — " +
                              (item.RecoveredByReconcileSweep
                                  ? "the next session's reconcile re-reads its fields from the document"
                                  : "it will NOT be recovered: nothing re-reads an add, a delete or a constraint revoke (#2009)"));
                Conclude(item, SendConclusion.Abandoned);
            }
        }

        private bool WaitForShutdown(System.TimeSpan backoff)
        {
            try
            {
                var token = _cts.Token;
                // Returns true as soon as shutdown cancels the token, otherwise false after the
                // backoff.
                return token.WaitHandle.WaitOne(backoff);
            }
            catch (ObjectDisposedException)
            {
                // The token source was disposed: shutdown is under way.
                return true;
            }
        }

        /// <summary>
        /// One human edit's backoff for its <paramref name="attempts"/>-th
        /// attempt: the base doubles per attempt already made, up to
        /// <see cref="MaxRequeueBackoff"/>.
        /// </summary>
        private System.TimeSpan BackoffFor(int attempts)
        {
            // attempts is item.Attempts + 1, so an edit's first retry has zero doublings and waits
            // exactly the base.
            var doublings = System.Math.Min(attempts - 1, 16);
            // Shifting the ticks doubles the base once per earlier attempt, with at most 16
            // doublings. With the default 200 ms, attempts 1 to 5 wait 200 ms, 400 ms, 800 ms, 1.6
            // s and 3.2 s. Attempt 6 would be 6.4 s, so it waits the 5 s cap instead. A shift that
            // carries into the sign bit gives a negative value, and the check below sends that to
            // the cap as well.
            var doubled = _requeueBackoff.Ticks << doublings;
            return doubled < MaxRequeueBackoff.Ticks && doubled >= 0
                ? System.TimeSpan.FromTicks(doubled)
                : MaxRequeueBackoff;
        }

        /// <summary>
        /// Clears every queued and retained human edit, concluding each as
        /// discarded, and returns <b>the number cleared</b>. Best-effort items
        /// stay queued.
        /// </summary>
        public int DiscardHumanEditsAnImportCarries()
        {
            // Sending these edits after an import would re-apply values read
            // before the import. Retained ones drop with the queued ones.
            System.Collections.Generic.List<SendItem> discarded;
            lock (_gate)
            {
                discarded = _retained.TakeAll();
                discarded.AddRange(TakeQueuedHumans());
                // The generation is bumped when an edit is waiting out a backoff or its send is
                // still in flight, so that the worker's pending retry is dropped.
                if (_heldHumanAwaitingRetry != null || _humanSendInFlight)
                {
                    _heldHumanAwaitingRetry = null;
                    _discardGeneration++;
                }
            }
            if (discarded.Count > 0)
                _log?.Invoke($"[sender] the Revit import carries {discarded.Count} unsent human edit(s); not sending: " +
                             Named(discarded));
            // Each edit is concluded outside the lock, so callbacks cannot deadlock against _gate.
            foreach (var item in discarded) Conclude(item, SendConclusion.Discarded);
            if (discarded.Count > 0) UnsentHumanChanged?.Invoke();
            return discarded.Count;
        }

        /// <summary>
        /// Clears every queued item and every retained human edit, and stops the
        /// worker from retrying an edit it holds. Called when a load completes:
        /// edits queued from before the load were based on the previous model,
        /// and re-sending them afterward would revert it. Dropped human edits are
        /// reported through the operational warn sink so the loss is visible
        /// rather than silent.
        /// </summary>
        /// <returns>The number of items that were discarded.</returns>
        public int DiscardQueued(string reason)
        {
            System.Collections.Generic.List<SendItem> dropped;
            lock (_gate)
            {
                dropped = _retained.TakeAll();
                // Best-effort items are dropped here too, but only human edits are concluded and
                // named.
                dropped.AddRange(_queue);
                _queue.Clear();
                // A worker with a send still in flight re-queues when that send
                // fails; the generation count keeps that retry from reviving
                // the queue.
                _discardGeneration++;
                _heldHumanAwaitingRetry = null;
            }
            var discardedHumans = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Where(dropped, item => item.Priority == SendPriority.Human));
            if (discardedHumans.Count > 0)
            {
                _warn?.Invoke($"[sender] dropped {dropped.Count} queued send(s) — {reason}; " +
                              $"these human edits will not be sent: {Named(discardedHumans)}");
            }
            else if (dropped.Count > 0)
            {
                _log?.Invoke($"[sender] dropped {dropped.Count} queued send(s) — {reason}");
            }
            // Conclusion callbacks run after the lock is released.
            foreach (var item in discardedHumans) Conclude(item, SendConclusion.Discarded);
            if (discardedHumans.Count > 0) UnsentHumanChanged?.Invoke();
            return dropped.Count;
        }

        /// <summary>
        /// Stops the background worker, cancelling any send in flight and waiting
        /// up to a second for the thread, then reports every human edit still
        /// queued or retained as abandoned. Idempotent.
        /// </summary>
        public void Dispose()
        {
            System.Collections.Generic.List<SendItem> abandoned;
            lock (_gate)
            {
                // Setting _disposed under the lock makes TryEnqueue refuse from here on, and makes
                // a second Dispose return.
                if (_disposed) return;
                _disposed = true;
            }
            _running = false;
            // Cancelling wakes the worker from its semaphore wait or backoff. If the worker
            // outlives the one-second join, it meets disposed objects and exits through the
            // ObjectDisposedException handlers.
            _cts.Cancel();
            _thread?.Join(TimeSpan.FromSeconds(1));
            _thread = null;
            _cts.Dispose();
            _signal.Dispose();

            // Anything still queued when shutdown began was abandoned, unsent.
            lock (_gate)
            {
                // Retained edits come before queued ones, oldest first. Best-effort items are
                // cleared without a report.
                abandoned = _retained.TakeAll();
                abandoned.AddRange(_queue);
                _queue.Clear();
            }
            foreach (var item in abandoned)
            {
                if (item.Priority == SendPriority.Human) LogAbandonedOnShutdown(item);
            }
        }
    }
}
