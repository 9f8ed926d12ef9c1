/*
 * Reports the progress of a down-sync as an XML status document, saved to the store under a name
 * built from the deployment, display name and role instance. DownsyncStarted records the totals,
 * writes a started document and arms a one-shot timer. FileDownloaded and FileDeleted only enqueue
 * markers, and each timer tick drains the queue into the progress counters and writes an updating
 * document before re-arming the timer. DownsyncEnded does a final flush under the same lock as a
 * tick and writes a running document. DownsyncStarted must run before the other status writes,
 * because they use its Tracer and timer.
 */
using Composite.WindowsAzure.Store;
using Composite.WindowsAzure.Store.DownSync;
using Composite.WindowsAzure.Util;
using Composite.WindowsAzure.Webrole.ServerConfiguration;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Timers;
using System.Xml.Linq;

namespace Composite.WindowsAzure.WebRole.Internals
{
	class BlobStatusUpdater : IDownSyncStatusUpdater
	{
		enum Option
		{
			Down,
			Del
		}

		/// <summary>
		/// Filled from the calling threads without locking and drained only by HandleQueue; it also
		/// serves as the lock object shared by the timer tick and DownsyncEnded.
		/// </summary>
		private readonly ConcurrentQueue<Option> _queue;
		private readonly IStoreAccess _store;
		private readonly string _format;
		private readonly string _displayName;
		private readonly string StatusFileName;
		private int DownloadCount;
		private int DeleteCount;
		private int DownloadProgress;
		private int DeleteProgress;
		private Timer _autoCommitTimer;
		private DateTime _lastUpdate;
	    private bool _running = false;

		public BlobStatusUpdater(string displayName, string format, IStoreAccess store, IRoleEnvironment roleEnvironment)
		{
			_format = format;
			_store = store;
			_displayName = displayName;
			StatusFileName = CreateStatusFileName(displayName, roleEnvironment);

			_queue = new ConcurrentQueue<Option>();
		}

	    public static string CreateStatusFileName(string displayName, IRoleEnvironment roleEnvironment)
	    {
	        // Example: deployment d1, display name site and instance r_0 give
	        // d1·site·r_0·Status.xml, so each instance of each site writes its own file.
	        return roleEnvironment.DeploymentId + "·" + displayName + "·" + roleEnvironment.RoleInstanceId + "·Status.xml";
	    }

		private void SetAutoCommitTimer()
		{
			// AutoReset is off, so the timer fires once and the tick re-arms a new timer itself;
			// ticks therefore never overlap.
			_autoCommitTimer = new Timer(5000) { AutoReset = false };
			_autoCommitTimer.Elapsed += OnAutoCommitTimer;
			_autoCommitTimer.Start();
		}

		public TraceTimer Tracer { get; set; }
		public void DownsyncStarted(DownSyncInfo syncinfo)
		{
			// Inserts and updates both count as downloads, so the copy total is their sum.
			DownloadCount = syncinfo.FileInserts.Count() + syncinfo.FileUpdates.Count();
			DeleteCount = syncinfo.FileDeletes.Count();
			_lastUpdate = DateTime.Now;
			// The format string receives the insert, update and delete counts as arguments 0, 1
			// and 2.
			Tracer = new TraceTimer(string.Format(_format, syncinfo.FileInserts.Count(), syncinfo.FileUpdates.Count(), syncinfo.FileDeletes.Count())) { TraceLevel = TraceLevel.Info };
			XDocument statusDocument = CreateDocument("updating", new XAttribute("updateelapsedtime", (DateTime.Now - Tracer.Start).TotalSeconds), new XElement("UpdateStatus", new XAttribute("status", "started")));
			_store.SaveXDocument(statusDocument, StatusFileName, null);

		    _running = true;

			SetAutoCommitTimer();
		}

		public void DownsyncEnded(DownSyncInfo end)
		{
		    // Locked as a tick is, so a tick never runs alongside the final flush and status.
		    lock (_queue)
		    try
		    {
		        _autoCommitTimer.Stop();
		        HandleQueue();
                // Clearing _running stops a tick that waits on the lock from writing or re-arming
                // the timer.
                _running = false;

                Tracer.Dispose();

                XDocument statusDocument = CreateDocument("running", new XAttribute("lastupdatetime", DateTime.Now));
                _store.SaveXDocument(statusDocument, StatusFileName, null);
            }
		    catch (Exception e)
		    {
		        Trace.TraceError("DownsyncEnded Status Updater: {0}", e);
                throw;
		    }
		}

		private static XDocument CreateDocument(string status,params object[] content )
		{
			return new XDocument(new XElement("Status", new XAttribute("status", status), content));
		}

		public void FileDownloaded()
		{
			_queue.Enqueue(Option.Down);
		}

		public void FileDeleted()
		{
			_queue.Enqueue(Option.Del);
		}

		private void HandleQueue()
		{
			Option option;
			// Drains only what is queued at this moment; markers added meanwhile are counted on
			// the next tick or in the final flush.
			while (_queue.Count > 0 && _queue.TryDequeue(out option))
			{
				switch (option)
				{
					case Option.Down:
						DownloadProgress++;
						break;
					case Option.Del:
						DeleteProgress++;
						break;
				}
			}
			_lastUpdate = DateTime.Now;

			var status = CreateDocument("updating", new XAttribute("updateelapsedtime", (DateTime.Now - Tracer.Start).TotalSeconds),
				new XElement("UpdateStatus",
					new XAttribute("status", "updating"),
					new XAttribute("filesToCopyProgress", DownloadProgress), new XAttribute("filesToCopyTotal", DownloadCount),
					new XAttribute("filesToDeleteProgress", DeleteProgress), new XAttribute("filesToDeleteTotal", DeleteCount)
					));
			_store.SaveXDocument(status, StatusFileName, null);
		}

		public void OnAutoCommitTimer(object sender, ElapsedEventArgs arg)
		{
			lock (_queue)
			try
			{
			    if (_running)
			    {
			        HandleQueue();
			    }
			}
			finally
			{
                // Re-armed only while a sync is running, so after DownsyncEnded the chain of ticks
                // ends.
                if(_running)
				    SetAutoCommitTimer();
			}
		}
	}
}
