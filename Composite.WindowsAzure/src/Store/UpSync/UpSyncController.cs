using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Composite.WindowsAzure.Store.UpSync.Internals;

namespace Composite.WindowsAzure.Store.UpSync
{
    /// <summary>
    /// Keeps the running up-syncs, one per local folder.
    /// </summary>
    public static class UpSyncController
    {
        private static readonly Dictionary<string, UpSyncInstance> _instances = new Dictionary<string, UpSyncInstance>();

        /// <summary>
        /// Starts writing the folder's changes to the store; a running up-sync of the same folder is
        /// stopped first.
        /// </summary>
        public static IUpsyncInstance Activate(DirectoryInfo directory, IStoreAccess storeAccess, IEnumerable<SyncDamperRule> damperRules, TimeSpan updateFrequency, TimeSpan integrityCheckFrequency)
        {
            Deactivate(directory);

            var instance = new UpSyncInstance(directory, storeAccess, damperRules, updateFrequency, integrityCheckFrequency);
            instance.Start();
            lock (_instances)
            {
                _instances[directory.FullName] = instance;
            }
            return instance;
        }

        /// <summary>
        /// Stops the folder's up-sync, after its queue is flushed.
        /// </summary>
        public static void Deactivate(DirectoryInfo directory)
        {
            UpSyncInstance instance;
            lock (_instances)
            {
                if (!_instances.TryGetValue(directory.FullName, out instance)) return;
                _instances.Remove(directory.FullName);
            }
            instance.Stop();
        }

        public static void DeactivateAll()
        {
            List<string> folders;
            lock (_instances)
            {
                folders = _instances.Keys.ToList();
            }
            foreach (var folder in folders)
            {
                Deactivate(new DirectoryInfo(folder));
            }
        }

        public static IDictionary<string, int> GetQueueLengths()
        {
            lock (_instances)
            {
                return _instances.ToDictionary(i => i.Key + " -> " + i.Value.StoreUri, i => i.Value.QueueLength);
            }
        }
    }
}
