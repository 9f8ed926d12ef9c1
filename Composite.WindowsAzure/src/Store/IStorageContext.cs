/*
 * Supplies an Azure CloudStorageAccount and factory methods for the blob and table service
 * clients.
 */
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;

namespace Composite.WindowsAzure.Store
{
    public interface IStorageContext
    {
        CloudStorageAccount GetStorageAccount();

        CloudBlobClient CreateCloudBlobClient();

        CloudTableClient CreateCloudTableClient();
    }
}
