/*
 * Entry point to storage: checks for and creates containers, hands out IStoreAccess views over a
 * container or a directory inside it, and opens queues by name.
 */
using System.Threading.Tasks;

namespace Composite.WindowsAzure.Store
{
    public interface IStore
    {
        /// <summary>
        ///  Gets the store access.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="directory">The directory.</param>
        IStoreAccess GetStoreAccess(string container, string directory = null);

        bool ContainerExists(string container);
        void CreateContainer(string container);
        Task<bool> ContainerExistsAsync(string container);
        /// <summary>
        /// Named accessors for the website content, website configuration, status and deployment
        /// configuration stores.
        /// </summary>
        IStoreAccess WebsiteStoreProvider(string websiteContainerName);
        IStoreAccess WebsiteConfigurationStoreProvider(string containerName);
        IStoreAccess WebsiteStatusProvider(string websiteContainerName);
        IStoreAccess DeploymentConfigurationStoreProvider();

        IStoreQueue GetStorageQueue(string name);
    }
}
