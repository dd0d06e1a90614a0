/*
 * Tracks which element ids need rechecking and hands them to a caller-supplied check in Verify.
 * ObserveChanges and RolledBack add ids, Invalidate forces the next run over every id, and each of
 * these, plus LoseEvidence, bumps a revision counter. Verify checks only the tracked ids unless a
 * full run is due. It clears its state only when every check passes and no bump happened during
 * the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core
{
	public sealed class NativeStateVerification
	{
		readonly NativeStateReadCache _cache;
		readonly HashSet<long> _changed = new();
		/// <summary>
		/// Holds only modified and deleted ids; Verify tests these with sharedContextChanged to
		/// decide whether a full run is needed.
		/// </summary>
		readonly HashSet<long> _changedExisting = new();
		bool _full = true;
		long _revision;
		string _evidenceFailure;

		public NativeStateVerification(NativeStateReadCache readCache = null)
		{
			_cache = readCache;
		}

		public int VerifyCount { get; private set; }
		public int FullVerifyCount { get; private set; }
		public int VerifiedIdCount { get; private set; }

		public void ObserveChanges(
			IReadOnlyCollection<long> added,
			IReadOnlyCollection<long> modified,
			IReadOnlyCollection<long> deleted)
		{
			_revision++;
			_changed.UnionWith(added);
			_changed.UnionWith(modified);
			_changed.UnionWith(deleted);
			_changedExisting.UnionWith(modified);
			_changedExisting.UnionWith(deleted);
		}

		public void Invalidate()
		{
			_full = true;
			_revision++;
			_cache?.Clear("rollback");
		}

		public void RolledBack(IReadOnlyCollection<long> stepChanges)
		{
			if (stepChanges == null)
			{
				Invalidate();
				return;
			}
			_revision++;
			_changed.UnionWith(stepChanges);
			_changedExisting.ExceptWith(stepChanges);
			_cache?.Clear("rollback");
		}

		public void LoseEvidence(string reason)
		{
			// Only the first reason is kept, and nothing resets it, so every later Verify returns
			// it at once.
			_evidenceFailure ??= reason;
			_revision++;
			_cache?.LoseEvidence(reason);
		}

		public string Verify(
			Func<IEnumerable<long>> allIds,
			Func<long, string> verify,
			Func<long, bool> sharedContextChanged,
			bool full = false)
		{
			if (_evidenceFailure != null) return _evidenceFailure;
			var revision = _revision;
			var require = full || _full ||
				_changedExisting.Any(sharedContextChanged);
			VerifyCount++;
			if (require) FullVerifyCount++;
			using var cacheSpan = require ? _cache?.BeginFreshSpan(true)
				: null;
			foreach (var id in require ? allIds() : _changed.ToArray())
			{
				VerifiedIdCount++;
				// Stops at the first failure and leaves the tracked sets as they are, so the next
				// call checks those ids again.
				if (verify(id) is { } failure) return failure;
			}
			// A bump during the loop, for example from a callback, means clearing the sets now
			// would drop ids recorded meanwhile, so the evidence is marked lost instead.
			if (revision != _revision)
			{
				LoseEvidence(
					"Native changes arrived while protected state was being verified.");
				return _evidenceFailure;
			}
			_changed.Clear();
			_changedExisting.Clear();
			_full = false;
			return null;
		}
	}

}
