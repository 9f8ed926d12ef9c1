using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Composite.WindowsAzure.Store.UpSync.Internals
{
	/// <summary>
	/// Turns the file system events of a folder and its subfolders into queued manipulations. The
	/// place in the queue is reserved when the event is handled, before the path is looked at, so
	/// the last place for a path holds its latest state.
	/// </summary>
	internal class FileWatcher
	{
		private readonly DirectoryInfo _directory;
		private readonly QueueManager _queueManager;
		private readonly Action _onMissedChanges;
		/// <summary>
		/// A deleted path no longer tells whether it was a folder, so the known folders are kept.
		/// </summary>
		private readonly HashSet<string> _directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private FileSystemWatcher _watcher;

		public FileWatcher(DirectoryInfo directory, QueueManager queueManager, Action onMissedChanges)
		{
			_directory = directory;
			_queueManager = queueManager;
			_onMissedChanges = onMissedChanges;
		}

		public void Start()
		{
			_directory.Create();
			lock (_directories)
			{
				_directories.Clear();
				_directories.UnionWith(Directory.GetDirectories(_directory.FullName, "*", SearchOption.AllDirectories));
			}

			_watcher = new FileSystemWatcher(_directory.FullName)
			{
				IncludeSubdirectories = true,
				InternalBufferSize = 64 * 1024,
				NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size
			};
			_watcher.Created += OnCreatedOrChanged;
			_watcher.Changed += OnCreatedOrChanged;
			_watcher.Deleted += OnDeleted;
			_watcher.Renamed += OnRenamed;
			_watcher.Error += OnError;
			_watcher.EnableRaisingEvents = true;
		}

		public void Stop()
		{
			if (_watcher == null) return;

			_watcher.EnableRaisingEvents = false;
			_watcher.Dispose();
			_watcher = null;
		}

		private void OnCreatedOrChanged(object sender, FileSystemEventArgs e)
		{
			var eventCapsule = _queueManager.ReserveEventCapsule();

			if (!EnqueueExisting(e.FullPath, eventCapsule))
			{
				// A file already gone again.
				_queueManager.EnqueueNoop(eventCapsule);
			}
		}

		private void OnDeleted(object sender, FileSystemEventArgs e)
		{
			var eventCapsule = _queueManager.ReserveEventCapsule();

			// Mono raises each event on its own task, so events can be handled out of order: a
			// path that is there again was created after this delete.
			if (EnqueueExisting(e.FullPath, eventCapsule))
			{
				return;
			}

			if (RemoveDirectory(e.FullPath))
			{
				_queueManager.EnqueueDirectoryDeleteEvent(e.FullPath, eventCapsule);
			}
			else
			{
				_queueManager.EnqueueFileDeleteEvent(e.FullPath, eventCapsule);
			}
		}

		/// <summary>
		/// Fills the capsule for a path that exists now; returns false when it does not.
		/// </summary>
		private bool EnqueueExisting(string fullPath, EventCapsule eventCapsule)
		{
			if (File.Exists(fullPath))
			{
				_queueManager.EnqueueFileUploadEvent(fullPath, eventCapsule);
			}
			else if (Directory.Exists(fullPath))
			{
				_queueManager.EnqueueNoop(eventCapsule);
				// A folder that arrives with content (moved in) raises no events for its files; a
				// known folder's own change needs nothing.
				if (AddDirectory(fullPath))
				{
					foreach (var file in Directory.GetFiles(fullPath, "*", SearchOption.AllDirectories))
					{
						_queueManager.EnqueueFileUploadEvent(file, _queueManager.ReserveEventCapsule());
					}
				}
			}
			else
			{
				return false;
			}
			return true;
		}

		private void OnRenamed(object sender, RenamedEventArgs e)
		{
			var eventCapsule = _queueManager.ReserveEventCapsule();

			if (Directory.Exists(e.FullPath))
			{
				RemoveDirectory(e.OldFullPath);
				AddDirectory(e.FullPath);
				_queueManager.EnqueueDirectoryRenameEvent(e.OldFullPath, e.FullPath, eventCapsule);
			}
			else if (File.Exists(e.FullPath))
			{
				_queueManager.EnqueueFileRenameEvent(e.OldFullPath, e.FullPath, eventCapsule);
			}
			else
			{
				_queueManager.EnqueueNoop(eventCapsule);
			}
		}

		private void OnError(object sender, ErrorEventArgs e)
		{
			Trace.TraceWarning("FileWatcher on '{0}' lost events, running a full diff: {1}", _directory.FullName, e.GetException());
			Task.Run(_onMissedChanges);
		}

		/// <summary>
		/// Returns false when the folder was known already.
		/// </summary>
		private bool AddDirectory(string fullPath)
		{
			lock (_directories)
			{
				if (!_directories.Add(fullPath)) return false;
				_directories.UnionWith(Directory.GetDirectories(fullPath, "*", SearchOption.AllDirectories));
				return true;
			}
		}

		private bool RemoveDirectory(string fullPath)
		{
			lock (_directories)
			{
				if (!_directories.Remove(fullPath)) return false;
				_directories.RemoveWhere(d => d.StartsWith(fullPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
				return true;
			}
		}
	}
}
