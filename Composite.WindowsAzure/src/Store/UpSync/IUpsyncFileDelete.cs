/*
 * Exposes the path of a file to delete during up-sync.
 */
namespace Composite.WindowsAzure.Store.UpSync
{
    public interface IUpsyncFileDelete
    {
        string DeletePath { get; }
    }
}
