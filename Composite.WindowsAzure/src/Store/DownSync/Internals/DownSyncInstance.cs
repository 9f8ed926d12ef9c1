/*
 * Brings a local directory in line with a remote store in one pass. GetDownSyncInfo lists local
 * and remote file profiles in parallel, drops paths matched by no-sync rules, and works out
 * inserts, updates and deletes, with deletes only in mirror mode. DoDownSync reports the plan to
 * the status updater, sends downloads to a block running up to ConcurrentFilesDownload at once and
 * deletes to a block running one at a time, then waits for both and attaches the failed paths.
 * Downloads go through DownSyncCache into a temp file, which is copied into place with the remote
 * timestamp.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using System.Threading.Tasks.Dataflow;
using Composite.WindowsAzure.Store.Internals;
using Composite.WindowsAzure.Store.Plugin;
using Composite.WindowsAzure.Util;
using Trace = System.Diagnostics.Trace;

namespace Composite.WindowsAzure.Store.DownSync.Internals
{
    internal class DownSyncInstance
    {
        private readonly DownSyncSettings _settings;
        private readonly List<NoSyncDamperRule> _noSyncRules;
        private readonly IDownSyncStatusUpdater _statusUpdater;
        /// <summary>
        /// Concurrent bags, because download tasks add failures from several threads at once.
        /// </summary>
        private readonly ConcurrentBag<string> _failedDownloads;
        private readonly ConcurrentBag<string> _failedDeletes;

        public DownSyncInstance(DownSyncSettings settings, IDownSyncStatusUpdater reporter)
        {
            _settings = settings;
            _statusUpdater = reporter;
            // A null rule set becomes an empty list, so the filters keep every file.
            _noSyncRules = _settings.NoSyncRules?.ToList() ?? new List<NoSyncDamperRule>();
            _failedDeletes = new ConcurrentBag<string>();
            _failedDownloads = new ConcurrentBag<string>();
        }

        public void Start()
        {
            Task<DownSyncInfo> downSync = Task.Factory.StartNew(() => DoDownSync());
            // DownsyncEnded runs in the continuation; if DoDownSync throws, reading Result there
            // throws and DownsyncEnded is not called.
            downSync.ContinueWith(f => _statusUpdater.DownsyncEnded(f.Result));
        }

        public Task<DownSyncInfo> StartAsync()
        {
            // Unlike Start, this does not call DownsyncEnded; the caller gets the DownSyncInfo
            // from the task.
            return Task.Factory.StartNew(() => DoDownSync());
        }



        private async Task DownloadFile(FileDownloadInfo fileDownloadInfo)
        {
            var storepath = fileDownloadInfo.Path;
            try
            {
                var cacheKey = DownSyncCache.GetCacheKey(fileDownloadInfo);

                // Try to use cached version
                var cachedFile = DownSyncCache.GetCopyFromCache(cacheKey, fileDownloadInfo.Length);

                if (cachedFile != null)
                {
                    Trace.WriteLine($"Downsync of {storepath}: Using a cached version. CacheKey={cacheKey}, CacheFile={cachedFile}");
                    
                }
                else
                {
                    Trace.WriteLine($"Downloading of {storepath}: CacheKey={cacheKey}");

                    // Lock, then check again: two downloads with the same cache key wait on the
                    // same section, so the second finds the first one's cached copy instead of
                    // downloading again.
                    using (await DownSyncCache.GetDownloadCriticalSection(cacheKey).EnterAsync())
                    {
                        // Check cache again, before deciding its not cached
                        cachedFile = DownSyncCache.GetCopyFromCache(cacheKey, fileDownloadInfo.Length);

                        // Not in cache, download and put in cache
                        if (cachedFile == null)
                        {
                            // Uses a fresh GUID name with the dashes removed; reading
                            // TempDirectory also creates that directory if needed.
                            string tempPath = Path.Combine(_settings.TempDirectory.FullName, Guid.NewGuid().ToString().Replace("-", ""));

                            // Trying to download file using a number of attempts
                            int triesLeft = 10;
                            // Only TimeoutException is retried; any other exception leaves the
                            // loop and lands in the outer catch. After 10 timeouts the loop ends
                            // without a file and the copy below throws.
                            while (triesLeft > 0)
                            {
                                try
                                {
                                    // CreateNew fails if the file already exists, which is why a
                                    // timed-out attempt deletes its temp file before retrying.
                                    using (var targetFileStream = new FileStream(tempPath, FileMode.CreateNew))
                                    {
                                        await _settings.StoreAccess.DownloadToStreamAsync(storepath, targetFileStream);
                                        // Breaking out from inside the using closes the stream
                                        // before the file is copied.
                                        break;
                                    }
                                }
                                catch (TimeoutException)
                                {
                                    Trace.TraceWarning("Timeout while downloading file: '{0}' from storage '{1}'", storepath, _settings.StoreAccess.StoreUri);

                                    File.Delete(tempPath); // File probably not in a save state, lets delete.
                                    triesLeft--;
                                }
                            }

                            // Copy to the directory
                            CopyTempToSyncToDirectory(storepath, tempPath, fileDownloadInfo.LastModifiedUtc);

                            // Runs after the copy, because the temp file is handed to the cache
                            // here.
                            DownSyncCache.AddToCacheOrDelete(cacheKey, tempPath);
                        }
                    }
                }


                // Copy to the directory
                if (cachedFile != null)
                {
                    // A cached copy is placed outside the critical section.
                    CopyTempToSyncToDirectory(storepath, cachedFile, fileDownloadInfo.LastModifiedUtc);
                }

                _statusUpdater.FileDownloaded();
            }
            catch (Exception ex)
            {
                Trace.TraceError($"DownSyncInstance DownloadFile '{storepath}' encountered an error and continued: {ex}.");
                // The path is recorded and the block moves on to the next file; FileDownloaded is
                // not reported for this one.
                _failedDownloads.Add(storepath);
            }
        }

        private void DeleteFile(string localPath)
        {
            try
            {
                // localPath is relative to the sync directory. File.Delete does not throw when the
                // file is already gone, so that case still counts as deleted.
                File.Delete(Path.Combine(_settings.SyncToDirectory.FullName, localPath));
                _statusUpdater.FileDeleted();
            }
            catch (Exception ex)
            {
                Trace.TraceError($"DownSyncInstance DeleteFile encountered an error and continued: {ex}.");
                _failedDeletes.Add(localPath);
            }
        }

        private DownSyncInfo DoDownSync()
        {
            DownSyncInfo downSyncInfo = GetDownSyncInfo();

            _statusUpdater.DownsyncStarted(downSyncInfo);

            var downloadBlock = new ActionBlock<FileDownloadInfo>(DownloadFile,
                                                                   new ExecutionDataflowBlockOptions
                                                                       {
                                                                           MaxDegreeOfParallelism = _settings.ConcurrentFilesDownload,
                                                                       });
            // Default options run deletes one at a time, alongside the downloads.
            var deleteBlock = new ActionBlock<string>(x => DeleteFile(x));

            foreach (FileDownloadInfo file in downSyncInfo.FileInserts.Concat(downSyncInfo.FileUpdates))
                downloadBlock.Post(file);

            foreach (string path in downSyncInfo.FileDeletes)
                deleteBlock.Post(path);

            downloadBlock.Complete();
            deleteBlock.Complete();
            // Complete lets each block finish once its queue drains. The failure bags are read
            // only after both blocks finish, so every failure is included.
            Task.WaitAll(downloadBlock.Completion, deleteBlock.Completion);
            downSyncInfo.FailedDownloads = _failedDownloads.ToList();
            downSyncInfo.FailedDeletes = _failedDeletes.ToList();
            return downSyncInfo;
        }

        private DownSyncInfo GetDownSyncInfo()
        {
            // Local and remote listings run at the same time; Wait rethrows a listing failure as
            // AggregateException, which ends the pass.
            Task<List<IFileProfile>> taskLocalFiles = Task.Factory.StartNew(() => LocalFileUtils.GetAllLocalFileProfiles(_settings.SyncToDirectory).ToList());
            Task<List<IFileProfile>> taskRemoteFiles = Task.Factory.StartNew(() => _settings.StoreAccess.GetAllFileProfiles().ToList());

            taskLocalFiles.Wait();
            taskRemoteFiles.Wait();

            // The rules apply to both sides, so a matched path is never downloaded or deleted.
            List<IFileProfile> localFiles = taskLocalFiles.Result.Where(f => !_noSyncRules.Any(r => r.IsMatch(f.Path))).ToList();
            List<IFileProfile> remoteFiles = taskRemoteFiles.Result.Where(f => !_noSyncRules.Any(r => r.IsMatch(f.Path))).ToList();

            // ToDictionary throws on a duplicate path, so each side must list a path only once. In
            // the update test below, && binds tighter than ||: a file updates when lengths differ,
            // or when both timestamp and MD5 differ. Example: equal lengths, different timestamps
            // and equal MD5 give no update.
            var remoteFilesMD5 = remoteFiles.ToDictionary(f => f.Path, f => f.ContentMD5);

            //Make a hash of the local file paths.
            var localFilesHash = new HashSet<string>(localFiles.Select(f => f.Path));

            //create a dictionary of path/IFileProfile for local files, for retrieval of "localsize".
            var localFilesDic = localFiles.ToDictionary(f => f.Path);

            //Insert remote files that do not exist locally
            IEnumerable<IFileProfile> inserts = remoteFiles.Where(f => !localFilesHash.Contains(f.Path));

            //Delete local files that are missing on remote
            IEnumerable<IFileProfile> deletes = localFiles.Where(f => !remoteFilesMD5.ContainsKey(f.Path));

            //Finding files that were updates.
            IEnumerable<IFileProfile> updates = remoteFiles
                .Where(remoteFile => localFilesDic.ContainsKey(remoteFile.Path))
                .Select(remoteFile => new
                {
                    localFile = localFilesDic[remoteFile.Path],
                    remoteFile
                })
                .Where(a => a.localFile.Length != a.remoteFile.Length ||
                            a.localFile.LastModifiedUtc != a.remoteFile.LastModifiedUtc &&
                            a.localFile.ContentMD5 != a.remoteFile.ContentMD5)
                .Select(a =>a.remoteFile);

            // Failed lists are taken again in DoDownSync once this pass has run.
            var downsyncInfo = new DownSyncInfo
            {
                FileInserts = inserts.Select(FileDownloadInfo.FromProfile).ToList(),
                FileUpdates = updates.Select(FileDownloadInfo.FromProfile).ToList(),
                FailedDownloads = _failedDownloads.ToList(),
                FailedDeletes = _failedDeletes.ToList()
            };

            // Without mirror mode, local files missing from the store are kept, so FileDeletes is
            // empty.
            if (_settings.DownSyncModeisMirror)
            {
                downsyncInfo.FileDeletes = deletes.Select(f => f.Path).ToList();
            }
            else
            {
                downsyncInfo.FileDeletes = new List<string>();
            }

            return downsyncInfo;
        }

        /// <summary>
        /// Errors are traced and thrown, so DownloadFile records the file as failed.
        /// </summary>
        private void CopyTempToSyncToDirectory(string path, string tempPath, DateTimeOffset lastModified)
        {
            // path is the store path, taken relative to the sync directory.
            string destinationPath = Path.Combine(_settings.SyncToDirectory.FullName, path);
            var destinationFile = new FileInfo(destinationPath);
            try
            {

                if (destinationFile.Exists && destinationFile.IsReadOnly)
                {
                    // Cleared first because File.Copy cannot overwrite a read-only file.
                    destinationFile.IsReadOnly = false;
                }

                if (!destinationFile.Directory.Exists)
                {
                    // Creates any missing parent folders for nested store paths.
                    destinationFile.Directory.Create();
                }

                Trace.WriteLine($"Copying from {tempPath} to {destinationPath} ");
                File.Copy(tempPath, destinationPath, true);
                // Both times are set to the remote last-modified time, so the next comparison sees
                // matching timestamps for this file.
                File.SetCreationTimeUtc(destinationPath, lastModified.UtcDateTime);
                File.SetLastWriteTimeUtc(destinationPath, lastModified.UtcDateTime);
            }
            catch (Exception ex)
            {
                Trace.TraceError($@"DownSyncInstance CopyTempToSyncToDirectory encountered an error: {ex}.");
                throw;
            }

        }
    }
}
