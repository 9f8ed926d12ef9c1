/*
 * Turns one parsed Azure storage account into blob, table and queue access. The constructor parses
 * the connection string and sets up one blob client with a linear retry policy; the container
 * checks and container creation use that client. The store accessors differ only in container and
 * directory: website files, website status diagnostics, and deployment or website configuration.
 * Queues are created on demand when first requested.
 */
using System;
using Composite.WindowsAzure.Configuration;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using System.IO;
using Microsoft.WindowsAzure.Storage.Queue;
using Microsoft.WindowsAzure.Storage.Table;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage.Blob.Protocol;
using Microsoft.WindowsAzure.Storage.RetryPolicies;

namespace Composite.WindowsAzure.Store
{
    public class AzureStorageStore : IStore, IStorageContext
    {
        readonly CloudStorageAccount _account;
        readonly string _deploymentName;
        readonly DirectoryInfo _tempFolder;
        readonly CloudBlobClient _client;

        internal CloudBlobClient Client => _client;

        /// <exception cref="System.FormatException">Handled by callers</exception>
        public AzureStorageStore(CompositeAzureSettings settings, IDirectoryManager dirManager)
        {
            _account = CloudStorageAccount.Parse(settings.StorageConnectionString);
            _client = _account.CreateCloudBlobClient();
            // Retries a failed blob request up to 25 times, 100 ms apart, so retry delays can add
            // about 2.5 s before a request fails.
            _client.DefaultRequestOptions.RetryPolicy = new LinearRetry(TimeSpan.FromMilliseconds(100), 25);
            _tempFolder = dirManager.TempDirectory;
            _deploymentName = settings.ContainerName;
        }

        /// <summary>
        /// Used for accessing Table Storage
        /// </summary>
        public CloudStorageAccount GetStorageAccount()
        {
            return _account;
        }

        public CloudBlobClient CreateCloudBlobClient()
        {
            // Returns a new client on each call, without the retry policy set on the shared
            // client.
            return GetStorageAccount().CreateCloudBlobClient();
        }

        public CloudTableClient CreateCloudTableClient()
        {
            return GetStorageAccount().CreateCloudTableClient();
        }

        public bool ContainerExists(string container)
        {
            var c = _client.GetContainerReference(container);
            return c.Exists();
        }

        public async Task<bool> ContainerExistsAsync(string container)
        {
            var c = _client.GetContainerReference(container);
            // Turns the Begin/End pair of Exists into a Task, so the check can be awaited without
            // blocking a thread.
            return await Task<bool>.Factory.FromAsync(c.BeginExists, c.EndExists, TaskCreationOptions.None);
        }

        public IStoreAccess GetStoreAccess(string container, string directory = null)
        {
            return new AzureBlobStoreAccess(this, container, _tempFolder, directory);
        }

        public IStoreAccess WebsiteStoreProvider(string websiteContainerName)
        {
            return new AzureBlobStoreAccess(this, websiteContainerName, _tempFolder, "Website");
        }

        public IStoreAccess WebsiteStatusProvider(string websiteContainerName)
        {
            return new AzureBlobStoreAccess(this, websiteContainerName, _tempFolder, "Diagnostics/WebsiteStatus");
        }

        public IStoreAccess DeploymentConfigurationStoreProvider()
        {
            // Uses the container named in settings, while WebsiteConfigurationStoreProvider takes
            // the container from the caller; both use the Configuration directory.
            return new AzureBlobStoreAccess(this, _deploymentName, _tempFolder, "Configuration");
        }

        public IStoreAccess WebsiteConfigurationStoreProvider(string containerName)
        {
            return new AzureBlobStoreAccess(this, containerName, _tempFolder, "Configuration");
        }

        ///<inheritdoc/>
        public IStoreQueue GetStorageQueue(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Queue name is is null or empty.", nameof(name));
            }
            // Rejects names over 63 characters before any network call.
            if (name.Length > 63)
            {
                throw new ArgumentException($"Queue name '{name}' is longer than 63 characters.");
            }
            var client = _account.CreateCloudQueueClient();
            // Example: "ab" becomes queue "queue-ab", while "abc" is used as is. The returned
            // AzureStorageQueue still reports the caller's name, not the prefixed one.
            var queueName = name.Length == 1 || name.Length == 2 ? "queue-" + name : name; // queue name must be between 3 and 63 chars
            var queue = client.GetQueueReference(queueName);
            try
            {
                // Creates the queue on first use. Any failure, such as a name the service rejects,
                // is rethrown as InvalidOperationException with the original exception inside.
                queue.CreateIfNotExists();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to create queue '{name}'", ex);
            }
            return new AzureStorageQueue(name, queue);
        }

        ///<inheritdoc/>
        public void CreateContainer(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Container name is null or empty.", nameof(name));
            }
            if (name.Length > 63)
            {
                throw new ArgumentException($"Container name '{name}' is longer than 63 characters.");
            }
            var container = _client.GetContainerReference(name);
            // Unlike CreateIfNotExists, Create throws when the container already exists.
            container.Create();
        }
    }
}
