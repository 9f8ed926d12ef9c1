/*
 * Orders store manipulations in a FIFO of EventCapsule slots and hands them out in chunks.
 * Capsules enter the FIFO only through ReserveEventCapsule, and each Enqueue method fills one such
 * capsule. An unfilled capsule at the head stops dequeuing, so execution order follows reservation
 * order. TryGetChunk releases only items older than the buffer time, groups runs of one
 * complexity, and passes the chunk through UpSyncDamperManager, which may drop, hold back or add
 * items. Renames are also recorded in a shared RenameManager so that queued uploads can find their
 * moved source files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Composite.WindowsAzure.Store.UpSync.Internals.Manipulations;


namespace Composite.WindowsAzure.Store.UpSync.Internals
{
	internal class QueueManager
	{
		/// <summary>
		/// Minimum age, in milliseconds from a manipulation's CreatedTicks, before TryGetChunk
		/// releases it.
		/// </summary>
		private const int DamperBufferTimeMilliseconds = 250;

		private readonly DirectoryInfo _directory;
		private readonly UpSyncDamperManager _upSyncDamperManager;
		private readonly ConcurrentQueue<EventCapsule> _queue = new ConcurrentQueue<EventCapsule>();
		/// <summary>
		/// Serialises TryGetChunk so concurrent callers cannot split one run of capsules between
		/// them.
		/// </summary>
		private readonly object _getChunkLock = new object();
		/// <summary>
		/// Shared with every rename-impacted manipulation through Enqueue; renames are registered
		/// here with full local paths, not relative ones.
		/// </summary>
		private readonly RenameManager _renameManager = new RenameManager();

		internal QueueManager(DirectoryInfo directory, IEnumerable<SyncDamperRule> damperRules)
		{
			_directory = directory;
			_upSyncDamperManager = new UpSyncDamperManager(damperRules);
		}

		private void Enqueue(IStoreManipulation manipulation, EventCapsule eventCapsule)
		{
			// The manager is attached before the capsule is filled; once it is filled, TryGetChunk
			// can hand the item out, and its Execute uses the manager.
			if (manipulation is IRenameImpactedManipulation)
			{
				((IRenameImpactedManipulation)manipulation).RegisterRenameManager(_renameManager);
			}

			eventCapsule.SetManipulation(manipulation);
		}

		internal void EnqueueFileUploadEvent(string fullPath, EventCapsule eventCapsule)
		{
			Enqueue(new StoreFileUpload(GetRelativePath(fullPath), fullPath), eventCapsule);
		}

		internal void EnqueueFileDeleteEvent(string fullPath, EventCapsule eventCapsule)
		{
			Enqueue(new StoreFileDelete(GetRelativePath(fullPath)), eventCapsule);
		}

		internal void EnqueueFileRenameEvent(string fullPath, string newFullPath, EventCapsule eventCapsule)
		{
			IStoreManipulation manipulation = new StoreFileRename(GetRelativePath(fullPath), GetRelativePath(newFullPath));

			// The rename is registered before its capsule is filled, so an upload that is resolved
			// later can already follow it.
			_renameManager.RegisterRenaming(fullPath, newFullPath, false, manipulation);

			Enqueue(manipulation, eventCapsule);
		}

		internal void EnqueueDirectoryDeleteEvent(string fullPath, EventCapsule eventCapsule)
		{
			Enqueue(new StoreDirectoryDelete(GetRelativePath(fullPath)), eventCapsule);
		}

		internal void EnqueueDirectoryRenameEvent(string fullPath, string newFullPath, EventCapsule eventCapsule)
		{
			IStoreManipulation manipulation = new StoreDirectoryRename(GetRelativePath(fullPath), GetRelativePath(newFullPath));

			_renameManager.RegisterRenaming(fullPath, newFullPath, true, manipulation);

			Enqueue(manipulation, eventCapsule);
		}

		internal void EnqueueNoop(EventCapsule eventCapsule)
		{
			Enqueue(new StoreNoOperation(), eventCapsule);
		}

		/// <summary>
		/// Nothing is waiting in the FIFO and no held manipulation has passed its window;
		/// manipulations still inside their window do not count.
		/// </summary>
		internal bool QueueEmpty { get { return _queue.IsEmpty && !_upSyncDamperManager.HasExpiredDampedManipulations;} }

		/// <summary>
		/// Counts reserved capsules, filled or not, plus every held manipulation.
		/// </summary>
		internal int QueueLength { get { return _queue.Count + _upSyncDamperManager.DampedManipulationsCount; } }

		internal bool HasDampedManipulations {get { return _upSyncDamperManager.HasDampedManipulations; }}

		/// <summary>
		/// Returns true with a non-empty list when anything is ready. maxItems caps only the items
		/// taken from the FIFO; the damper may remove items or add held ones beyond it.
		/// complexityType is Complex if any item in the final list is Complex, which tells the
		/// caller to run the chunk serially.
		/// </summary>
		internal bool TryGetChunk(out List<IStoreManipulation> list, out ManipulationComplexityType complexityType, bool purgeAll, int maxItems)
		{
			lock (_getChunkLock)
			{
				list = new List<IStoreManipulation>();

				// Manipulations are first added to a list - but only after they has lived for buffer time.
				EventCapsule nextCapsule;

				// The cutoff is now minus 250 ms: a manipulation created 300 ms ago passes, while
				// one created 100 ms ago waits for a later call.
				long oldestTicksToProcess = DateTime.Now.AddMilliseconds(-1*DamperBufferTimeMilliseconds).Ticks;

				if (_queue.TryPeek(out nextCapsule) && nextCapsule.Manipulation != null && nextCapsule.Manipulation.CreatedTicks < oldestTicksToProcess)
				{
					// Drops renames registered before the head manipulation was created, so
					// ApplySourcePathRenames only follows renames from that point on.
					_renameManager.PurgeOlder(nextCapsule.Manipulation.CreatedTicks);

					// A chunk is one run of consecutive items with the head's complexity. The run
					// ends at another complexity, an unfilled capsule, an item that is too young,
					// or maxItems.
					ManipulationComplexityType targetComplexity = nextCapsule.Manipulation.Complexity;

					while (_queue.TryPeek(out nextCapsule) &&
							nextCapsule.Manipulation != null &&
							nextCapsule.Manipulation.Complexity == targetComplexity &&
							nextCapsule.Manipulation.CreatedTicks < oldestTicksToProcess &&
							list.Count < maxItems)
					{
						// Only TryGetChunk dequeues, and it does so under the lock, so this
						// removes the capsule that was just peeked.
						if (_queue.TryDequeue(out nextCapsule))
						{
							//At this point it is confirmed that we want the top most manipulation in the queue.
							if (targetComplexity == ManipulationComplexityType.Atomic)
							{
								// Atomic items run in parallel, so only the latest item per path
								// is kept: an upload followed by a delete of a.txt in one chunk
								// leaves just the delete.
								foreach (IStoreManipulation removeItem in list.Where(f => f.Path == nextCapsule.Manipulation.Path).ToList())
								{
									list.Remove(removeItem);
								}
							}

							list.Add(nextCapsule.Manipulation);
						}
					}
				}

				// Damper rules run even when no FIFO item was ready, so expired held manipulations
				// can make up a chunk on their own.
				_upSyncDamperManager.ApplyDamperRules(list, purgeAll);

				complexityType = list.Any(f => f.Complexity == ManipulationComplexityType.Complex) ? ManipulationComplexityType.Complex : ManipulationComplexityType.Atomic;

				return list.Any();
			}
		}

		private string GetRelativePath(string fullPath)
		{
			// Drops as many leading characters as the watched directory's full name has, then
			// normalises separators. With directory C:\site, C:\site\App_Data/x.xml becomes
			// App_Data\x.xml.
			return fullPath.Substring(_directory.FullName.Length).Replace('/', '\\').TrimStart('\\');
		}

		/// <summary>
		/// This is used to reserve a spot in the queue. So if we miss a file change from the file watcher, the diff check can put a noop into the queue at the place
		/// where it should be.
		/// </summary>
		/// <returns></returns>
		internal EventCapsule ReserveEventCapsule()
		{
			var capsule = new EventCapsule();
			// The capsule goes in with no manipulation; TryGetChunk stops at it, keeping the
			// capsules behind it waiting until SetManipulation fills it.
			_queue.Enqueue(capsule);

			return capsule;
		}
	}
}
