/*
 * Adapts two caller-supplied delegates to IDownSyncStatusUpdater. Start and end notifications go
 * to those delegates, and per-file progress notifications are ignored.
 */
using System;

namespace Composite.WindowsAzure.Store.DownSync
{
    public class DefaultDownSyncStatusUpdater : IDownSyncStatusUpdater
    {
        private readonly Action<DownSyncInfo> _beforeFileChangesCallback;
        private readonly Action<DownSyncInfo> _completedCallback;

        public DefaultDownSyncStatusUpdater(Action<DownSyncInfo> beforeFileChangesCallback, Action<DownSyncInfo> completedCallback)
        {
            _beforeFileChangesCallback = beforeFileChangesCallback;
            _completedCallback = completedCallback;
        }

        /// <summary>
        /// The callbacks are invoked without a null check, so a null delegate passed to the
        /// constructor throws here or in DownsyncEnded.
        /// </summary>
        public void DownsyncStarted(DownSyncInfo syncinfo)
        {
            _beforeFileChangesCallback.Invoke(syncinfo);
        }

        public void DownsyncEnded(DownSyncInfo end)
        {
            _completedCallback.Invoke(end);
        }

        public void FileDownloaded()
        {
        }

        public void FileDeleted()
        {
        }
    }
}
