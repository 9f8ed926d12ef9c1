/*
 * Keeps a local directory synchronised up to a store. Changes reach a QueueManager from a
 * FileWatcher and from a diff pass that compares local and remote file profiles. Two one-shot
 * timers drain the queue and repeat the diff, and each is re-armed after a run while the instance
 * is running. HandleQueue runs atomic chunks in parallel and complex chunks in order, raising
 * FileUpsynced for each chunk and QueueEmpty after any pass that did work. Stop drains the queue,
 * runs one more diff, and drains again, held manipulations included.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Composite.WindowsAzure.Store.Internals;
using Composite.WindowsAzure.Store.Plugin;
using Timer = System.Timers.Timer;


namespace Composite.WindowsAzure.Store.UpSync.Internals
{
	/// <exclude />
	/// <remarks>
	/// Spawns the parallel threads for upsync of content.
	/// </remarks>
	internal class UpSyncInstance : IUpsyncInstance
	{
		public event EventHandler<QueueEmptyEventArg> QueueEmpty;

		public event EventHandler<FileUpsyncEventArgs> FileUpsynced;


		internal UpSyncInstance(DirectoryInfo sourceDirectory, IStoreAccess storeAccess, IEnumerable<SyncDamperRule> upSyncDamperRules, TimeSpan updateFrequency, TimeSpan integrityCheckFrequency)
		{
			_storeAccess = storeAccess;
			_directory = sourceDirectory;
			_queueManager = new QueueManager(_directory, upSyncDamperRules);
			// The watcher gets the queue to fill and BeginDiffCompensation as a callback.
			_fileWatcher = new FileWatcher(_directory, _queueManager, BeginDiffCompensation);

			_updateFrequency = updateFrequency;

			_integrityCheckFrequency = integrityCheckFrequency;
		}

		internal void Start()
		{
			if (_running)
			{
				throw new InvalidOperationException("Start called on already running instance - check you code dude!");
			}

			_fileWatcher.Start();

			// The initial diff queues every local file that is new or changed against the store,
			// and every store file that is missing locally.
			BeginDiffCompensation();

			SetAutoCommitTimer();

			SetIntegrityCheckTimer();

			_running = true;

			Trace.TraceInformation("Composite.WindowsAzure.Store.UpSync.Internals.UpSyncInstance_Start: Started syncing '{0}' to '{1}'", _directory.FullName, _storeAccess.StoreUri);
		}

		private void SetIntegrityCheckTimer()
		{
			// AutoReset is off, so one timer fires only once and runs never overlap; the Elapsed
			// handler creates a fresh timer when it finishes.
			_integrityCheckTimer = new Timer(_integrityCheckFrequency.TotalMilliseconds)
			{
				AutoReset = false
			};
			_integrityCheckTimer.Elapsed += OnIntegrityCheckTimer;
			_integrityCheckTimer.Start();
		}

		private void SetAutoCommitTimer()
		{
			_autoCommitTimer = new Timer(_updateFrequency.TotalMilliseconds)
			{
				AutoReset = false
			};
			_autoCommitTimer.Elapsed += OnAutoCommitTimer;
			_autoCommitTimer.Start();
		}

		internal void Stop()
		{
			_autoCommitTimer.Stop();

			_fileWatcher.Stop();

			// Putting an integrity check and an upsync at close
			HandleQueue(true);
			BeginDiffCompensation();
			// The second drain sends the uploads and deletes queued by the diff just before it.
			HandleQueue(true);

			_running = false;

			Trace.TraceInformation("Stopped syncing '{1}' from '{0}'", _directory.FullName, _storeAccess.StoreUri);
		}

		public Uri StoreUri
		{
			get { return _storeAccess.StoreUri; }
		}

		internal int QueueLength
		{
			get { return _queueManager.QueueLength; }
		}

		private void BeginDiffCompensation()
		{
			// The remote listing runs on a worker thread while local profiles are read; the two
			// are joined below.
			var remoteFilesTask = Task.Factory.StartNew(() => _storeAccess.GetAllFileProfiles().ToList());

			var localFiles = LocalFileUtils.GetAllLocalFileProfiles(_directory).ToList();
			var localFilePaths = new HashSet<string>(localFiles.Select(f => f.Path));

			remoteFilesTask.Wait();
			var remoteFiles = remoteFilesTask.Result;

			// Store paths must be unique, because ToDictionary throws on a duplicate key.
			var remoteFilesDict = remoteFiles.ToDictionary(f => f.Path);

			// New files
			var creates = localFiles.Where(f => !remoteFilesDict.ContainsKey(f.Path));

			// Deleted files
			var deletes = remoteFiles.Where(f => !localFilePaths.Contains(f.Path));

			// Modified files
			var changes = localFiles.Where(f => remoteFilesDict.ContainsKey(f.Path) && (remoteFilesDict[f.Path].Length != f.Length || (remoteFilesDict[f.Path].LastModifiedUtc.Value != f.LastModifiedUtc.Value && remoteFilesDict[f.Path].ContentMD5 != f.ContentMD5)));

			// A file counts as changed if its length differs, or if both its modification time and
			// its MD5 differ. Each item reserves a capsule and fills it at once, and is queued
			// only if the file still exists at this point.
			foreach (FileProfile profile in creates.Union(changes))
			{
				var file = Path.Combine(_directory.FullName, profile.Path);
				if (File.Exists(file))
				{
					var eventCapsule = _queueManager.ReserveEventCapsule();
					_queueManager.EnqueueFileUploadEvent(file, eventCapsule);
				}
			}

			foreach (FileProfile profile in deletes)
			{
				var file = Path.Combine(_directory.FullName, profile.Path);

				// A delete is queued only if the file is still absent locally, since it may have
				// reappeared after the scan.
				if (!File.Exists(file))
				{
					var eventCapsule = _queueManager.ReserveEventCapsule();
					_queueManager.EnqueueFileDeleteEvent(file, eventCapsule);
				}
			}
		}

		/// <summary>
		/// Drains without purgeAll, so damping stays in effect; the finally block re-arms the timer
		/// even if HandleQueue throws, unless the instance has stopped.
		/// </summary>
		private void OnAutoCommitTimer(object sender, ElapsedEventArgs e)
		{
			try
			{
				if (_running)
				{
					HandleQueue(false);
				}
			}
			finally
			{
				if (_running)
				{
					SetAutoCommitTimer();
				}
			}
		}

		private void OnIntegrityCheckTimer(object sender, ElapsedEventArgs e)
		{
			try
			{
				if (_running)
				{
					Trace.WriteLine("UpSyncInstance_OnIntegrityCheckTimer", "Verbose");
					BeginDiffCompensation();
				}
			}
			finally
			{
				if (_running)
				{
					SetIntegrityCheckTimer();
				}
			}
		}
	
		/// <summary>
		/// The lock keeps timer runs and Stop from draining at the same time. Each outer pass
		/// drains the ready chunks, then sleeps 100 ms while items remain, giving young items time
		/// to pass the 250 ms buffer. With purgeAll the loop also continues while anything is held,
		/// and every held item is released.
		/// </summary>
		private void HandleQueue(bool purgeAll)
		{
			lock (_handleQueueLock)
			{
				while (!_queueManager.QueueEmpty || (purgeAll && _queueManager.HasDampedManipulations))
				{
					List<IStoreManipulation> list;
					ManipulationComplexityType manipulationComplexityType;

					bool handledAnyManipulations = false;
					// A chunk takes at most 50 FIFO items, five for each parallel slot.
					while (_queueManager.TryGetChunk(out list, out manipulationComplexityType, purgeAll, uploadParallelism.MaxDegreeOfParallelism * 5))
					{
						handledAnyManipulations = true;

						switch (manipulationComplexityType)
						{
							case ManipulationComplexityType.Atomic:
								{
									// Tons of atomic operations can be done in parallel but never in direct related to a complex operation in order not to scramble the queued operations.
									Parallel.ForEach(list, uploadParallelism, f =>
									{
										// A failing manipulation is traced and skipped, and the
										// rest of the chunk still runs.
										try
										{
											f.Execute(_storeAccess);
										}
										catch (Exception e)
										{
											System.Diagnostics.Trace.WriteLine(string.Format("UpsyncInstance HandleQueue encountered an error and continued: {0}.", e));
										}
									});
								}
								break;
							case ManipulationComplexityType.Complex:
								{
									// Code must be serial due to renaming or deleting entire directories and assuring that actions occurs in the right order
									foreach (var manipulation in list)
									{
										// An error is traced and the serial run continues, so
										// later items still run after a failed rename or delete.
										try
										{
											manipulation.Execute(_storeAccess);
										}
										catch (Exception e)
										{
											System.Diagnostics.Trace.WriteLine(string.Format("UpsyncInstance HandleQueue encountered an error and continued: {0}.", e));
										}
									}
								}
								break;
						}

						// Raised once per chunk with all its manipulations, whether each one
						// succeeded or not.
						if (FileUpsynced != null && list != null)
							FileUpsynced(this, new FileUpsyncEventArgs { Manipulations = list, StoreUri = _storeAccess.StoreUri });
					}

					if (handledAnyManipulations)
					{
						// Raised after each pass that handled at least one chunk, even if younger
						// items are still waiting in the queue.
						if (QueueEmpty != null) QueueEmpty(this, new QueueEmptyEventArg { StoreAccess = _storeAccess });
					}

					if (!_queueManager.QueueEmpty)
						Thread.Sleep(100);
				}
			}
		}


		private readonly IStoreAccess _storeAccess;
		private readonly DirectoryInfo _directory;
		private readonly QueueManager _queueManager;
		private readonly FileWatcher _fileWatcher;
		/// <summary>
		/// Read by the timer handlers on pool threads; Stop clears it so the handlers stop
		/// re-arming their timers.
		/// </summary>
		private bool _running = false;
		private readonly TimeSpan _updateFrequency;
		private readonly TimeSpan _integrityCheckFrequency;

		private Timer _autoCommitTimer;
		private Timer _integrityCheckTimer;

		/// <summary>
		/// Allows at most ten parallel store calls for atomic chunks, and also sets the chunk size
		/// in HandleQueue.
		/// </summary>
		private readonly ParallelOptions uploadParallelism = new ParallelOptions { MaxDegreeOfParallelism = 10 };

		private readonly object _handleQueueLock = new object();
	}
}
