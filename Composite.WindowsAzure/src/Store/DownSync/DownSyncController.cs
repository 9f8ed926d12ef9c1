/*
 * Runs a down-sync through DownSyncInstance in one of two ways. The first wraps start/end
 * callbacks in the default status updater. The second runs asynchronously with a caller-supplied
 * updater.
 */
using System;
using System.Threading.Tasks;
using Composite.WindowsAzure.Store.DownSync.Internals;

namespace Composite.WindowsAzure.Store.DownSync
{
    public static class DownSyncController
    {        
        public static void StartDownSync(
            DownSyncSettings settings,
            Action<DownSyncInfo> beforeFileChangesCallback,
            Action<DownSyncInfo> completedCallback)
        {
            var syncInst = new DownSyncInstance(settings, new DefaultDownSyncStatusUpdater(beforeFileChangesCallback, completedCallback));
            syncInst.Start();
        }

        public static Task<DownSyncInfo> StartDownSyncAsync(
            DownSyncSettings settings,
            IDownSyncStatusUpdater status)
        {
            var syncInst = new DownSyncInstance(settings, status);
            
            // Reading t.Result rethrows if the sync task faulted. In that case DownsyncEnded is
            // not called and the returned task faults.
            return syncInst.StartAsync().ContinueWith(t =>
                {
                    status.DownsyncEnded(t.Result);
                    return t.Result;
                });
        }

    }
}
