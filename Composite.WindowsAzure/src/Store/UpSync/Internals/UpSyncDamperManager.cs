/*
 * Applies damper rules to each chunk that QueueManager.TryGetChunk builds under its lock. For each
 * path the first matching rule decides: NoSyncDamperRule drops the item, and
 * SlidingWindowSyncDamperRule holds atomic manipulations in a per-path history, keeping only the
 * newest. A held item is released once no newer item arrives for the cool-down period or the
 * history exceeds its maximum age. Held items are put back at the front of a chunk when they
 * expire, when a complex manipulation matches the same rule, or all at once under purgeAll.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Composite.WindowsAzure.Store.UpSync.Internals
{
	internal class UpSyncDamperManager
	{
		/// <summary>
		/// Keyed by store-relative path; there is one entry per held path, and it holds only the
		/// newest manipulation.
		/// </summary>
		private readonly Dictionary<string, ManipulationRuleHistory> _dampedManipulations = new Dictionary<string, ManipulationRuleHistory>();

		private readonly List<SyncDamperRule> _damperRules;

		internal UpSyncDamperManager(IEnumerable<SyncDamperRule> damperRules)
		{
			_damperRules = damperRules != null ? damperRules.ToList() : new List<SyncDamperRule>();

			// Only these two exact types are accepted, subclasses included, because
			// ApplyDamperRules casts every other matching rule to SlidingWindowSyncDamperRule.
			if (_damperRules.Any(f => f.GetType() != typeof(NoSyncDamperRule) && f.GetType() != typeof(SlidingWindowSyncDamperRule))) throw new System.InvalidOperationException("Unexpected SyncDamperRule types passed");
		}

		
		internal void ApplyDamperRules(List<IStoreManipulation> manipulations, bool purgeAll)
		{
			// Iterates over a copy because items are removed from, or inserted into, the list
			// being processed.
			foreach (IStoreManipulation manipulation in manipulations.ToList())
			{
				// Rules are tried in the order given, and the first match wins.
				SyncDamperRule rule = _damperRules.Where(f => f.IsMatch(manipulation.Path)).FirstOrDefault();

				if (rule != null)
				{
					if (rule is NoSyncDamperRule)
					{
						//Remove from list as we do not want to sync this one
						manipulations.Remove(manipulation);
					}
					else
					{
						SlidingWindowSyncDamperRule windowRule = (SlidingWindowSyncDamperRule)rule;

						//Sliding window logic
						switch (manipulation.Complexity)
						{
							case ManipulationComplexityType.Atomic:
								//Atomic manipulations is just sorted out if a new version is on its way
								if (!purgeAll && !IsKeeper(manipulation, windowRule))
								{
									manipulations.Remove(manipulation);
								}
								break;
							case ManipulationComplexityType.Complex:
								// Releases everything held under this same rule; inserted at the
								// front, those items run before the complex one, because the whole
								// chunk then runs serially.
								var delayedManipulations = ActivateDampedManipulations(windowRule);
								manipulations.InsertRange(0, delayedManipulations); //Insert their changes at the top of the queue
								break;
						}
					}
				}
			}

			// With purgeAll every sliding-window history counts as expired, so this empties the
			// dictionary.
			foreach (var expiredManipulation in ExpiredDampings(purgeAll))
			{
				_dampedManipulations.Remove(expiredManipulation.LatestManipulation.Path); //Remove before inserting to not endlessly hold next buffer
				// A newer manipulation of the path already in the list replaces the held one, as two
				// for one path must not run in parallel.
				if (manipulations.Any(f => f.Path == expiredManipulation.LatestManipulation.Path)) continue;
				manipulations.Insert(0, expiredManipulation.LatestManipulation); //Insert their changes at the top of the queue
			}
		}

		internal bool HasExpiredDampedManipulations { get { return ExpiredDampings(false).Any(); } }

		internal int DampedManipulationsCount { get { return _dampedManipulations.Count;} }


		private IEnumerable<ManipulationRuleHistory> ExpiredDampings(bool purgeAll)
		{
			// ToList takes a snapshot, so callers can remove dictionary entries while enumerating
			// this lazy sequence.
			foreach (var history in _dampedManipulations.Values.Where(f=>f.Rule is SlidingWindowSyncDamperRule).ToList())
			{
				var windowRule = (SlidingWindowSyncDamperRule) history.Rule;

				var totalAge = DateTime.Now - history.Created;
				var lastUpdateAge = DateTime.Now - history.Updated;

				if (purgeAll || totalAge > windowRule.MaxAgeBeforeUpdate || lastUpdateAge > windowRule.CoolDownPeriod)
				{
					yield return history;
				}
			}
		}

		private bool IsKeeper(IStoreManipulation manipulation, SlidingWindowSyncDamperRule windowRule)
		{
			// A zero or negative window turns damping off for this rule, and every atomic item
			// passes.
			if (windowRule.CoolDownPeriod <= TimeSpan.Zero || windowRule.MaxAgeBeforeUpdate <= TimeSpan.Zero)
			{
				return true;
			}

			ManipulationRuleHistory manipulationRuleHistory;

			// Example with a 2 s cool-down and a 10 s maximum age: a path changed every second is
			// held from its first change, and each newer item replaces the held one. It passes
			// here once the history is over 10 s old. If the changes stop, ExpiredDampings
			// releases the last item 2 s after its creation.
			if (_dampedManipulations.TryGetValue(manipulation.Path, out manipulationRuleHistory))
			{
				if (DateTime.Now - manipulationRuleHistory.Created > windowRule.MaxAgeBeforeUpdate || DateTime.Now - manipulationRuleHistory.Updated > windowRule.CoolDownPeriod)
				{
					_dampedManipulations.Remove(manipulation.Path);
					return true;
				}

				manipulationRuleHistory.LatestManipulation = manipulation;
				// The cool-down counts from the manipulation's creation time, not from the current
				// time.
				manipulationRuleHistory.Updated = new DateTime(manipulation.CreatedTicks);
				return false;
			}

			// The first manipulation for a path is always held, so even a single change waits out
			// the cool-down.
			var created = new DateTime(manipulation.CreatedTicks);
			var newHistory = new ManipulationRuleHistory
			{
				Rule = windowRule,
				Updated = created,
				Created = created,
				LatestManipulation = manipulation
			};

			_dampedManipulations.Add(manipulation.Path, newHistory);

			return false;
		}

		private IEnumerable<IStoreManipulation> ActivateDampedManipulations(SyncDamperRule rule)
		{
			// Items are removed as the iterator is enumerated; InsertRange enumerates it fully.
			foreach (var item in _dampedManipulations.Values.Where(f => f.Rule == rule).ToList())
			{
				_dampedManipulations.Remove(item.LatestManipulation.Path);
				yield return item.LatestManipulation;
			}
		}

		internal bool HasDampedManipulations { get { return _dampedManipulations.Any(); } }

		private class ManipulationRuleHistory
		{
			public DateTime Created { get; set; }

			public DateTime Updated { get; set; }

			public IStoreManipulation LatestManipulation { get; set; }

			public SyncDamperRule Rule { get; set; }
		}
	}
}
