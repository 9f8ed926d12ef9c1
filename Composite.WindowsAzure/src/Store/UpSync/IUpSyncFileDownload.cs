/*
 * Exposes the path of a file to download during up-sync.
 */
namespace Composite.WindowsAzure.Store.UpSync
{
    public interface IUpSyncFileDownload
    {
        string DownloadPath { get; }
    }
}
