/*
 * Holds the outcome of a down-sync pass as settable read-only collections. These list deleted
 * paths, inserted and updated files, and paths whose download or delete failed.
 */
using System;
using System.Collections.Generic;

namespace Composite.WindowsAzure.Store.DownSync
{
    public class DownSyncInfo
    {
        public IReadOnlyCollection<String> FileDeletes { get; set; }

        public IReadOnlyCollection<FileDownloadInfo> FileInserts { get; set; }

        public IReadOnlyCollection<FileDownloadInfo> FileUpdates { get; set; }

        public IReadOnlyCollection<String> FailedDownloads { get; set; }

        public IReadOnlyCollection<String> FailedDeletes { get; set; }
    }
}
