using System;
using System.Collections.Generic;
using System.IO;

namespace Composite.WindowsAzure.Store.DownSync
{
    public class DownSyncSettings
    {
        public DownSyncSettings()
        {
            // A negative value means no limit on parallel downloads.
            ConcurrentFilesDownload = -1; // Unlimited
        }

        /// <summary>
        ///  File system directory, it does not have to exist, will be created if not
        /// </summary>
        public DirectoryInfo SyncToDirectory { get; set; }

        /// <summary>
        /// Download source
        /// </summary>
        public IStoreAccess StoreAccess { get; set; }

        /// <summary>
        ///  If not specified, it will be a temp directory from user/machine's default temp directory.
        ///  It is a good idea to specify it to avoid any IO issues due to different volumes.
        /// </summary>
        public DirectoryInfo TempDirectory { get; set; }

        /// <summary>
        /// Default is unlimited
        /// </summary>
        public Int32 ConcurrentFilesDownload { get; set; }

        public IEnumerable<NoSyncDamperRule> NoSyncRules { get; set; }

        /// <summary>
        /// Mirror mode is chosen by this flag; its effect lies with the sync instance.
        /// </summary>
        public bool DownSyncModeisMirror { get; set; }
    }
}
