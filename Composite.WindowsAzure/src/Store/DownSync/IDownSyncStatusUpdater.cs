/*
 * Receives callbacks at the start and end of a down-sync run, and for each file downloaded or
 * deleted.
 */
namespace Composite.WindowsAzure.Store.DownSync
{
    public interface IDownSyncStatusUpdater
    {
        void DownsyncStarted(DownSyncInfo syncinfo);

        void DownsyncEnded(DownSyncInfo end);

        void FileDownloaded();

        void FileDeleted();
    }
}
