/*
 * Stores and reads files as block blobs in one Azure container, optionally under a base folder.
 * Store paths use backslashes and blob names use slashes. Every single-file operation builds its
 * blob name through GetBlobReference, and directory operations enumerate the blobs under a
 * slash-terminated prefix. CopyToAsync sends copy and delete work through dataflow ActionBlocks,
 * either to another blob store or to a local FileSystemAccess. Listing file profiles repairs any
 * blob without a ContentMD5 on the spot by downloading and re-uploading it. Container and blob
 * leases let callers coordinate exclusive writes.
 */
using Composite.WindowsAzure.Store.DownSync;
using Composite.WindowsAzure.Store.Plugin;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.RetryPolicies;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Composite.WindowsAzure.Store
{
    public class AzureBlobStoreAccess : BaseStoreAccess, IStoreAccess, IStoreAccessWithLease
    {
        private readonly AzureStorageStore _store;
        private readonly CloudBlobContainer _container;
        /// <summary>
        /// Prefix put in front of every blob name; when set by the four-argument constructor it
        /// always ends in '/', and it stays null after the three-argument constructor.
        /// </summary>
        private readonly string _blobBaseFolder;
        /// <summary>
        /// When not null, UploadFile spools each upload through a random file in this folder, and
        /// FixMissingMD5 spools here instead of the system temp folder.
        /// </summary>
        private readonly DirectoryInfo _tempFolder;

        public AzureBlobStoreAccess(AzureStorageStore store, string containerName, DirectoryInfo tempFolder)
        {
            if (string.IsNullOrWhiteSpace(containerName)) throw new ArgumentNullException(nameof(containerName));
            _store = store;
            _tempFolder = tempFolder;
            // The name is lower-cased before use because Azure container names must be lowercase;
            // CreateIfNotExists makes a network call on every construction.
            _container = _store.Client.GetContainerReference(containerName.ToLower());
            _container.CreateIfNotExists();
        }

        public AzureBlobStoreAccess(AzureStorageStore store, string containerName, DirectoryInfo tempFolder, string blobBaseFolder)
            : this(store, containerName, tempFolder)
        {
            if (!string.IsNullOrEmpty(blobBaseFolder))
                if (blobBaseFolder.StartsWith("/") || blobBaseFolder.Contains("\\"))
                {
                    throw new ArgumentException("Expected a folder that is not rooted and uses / for directories", nameof(blobBaseFolder));
                }

            // Trailing slashes are normalised to exactly one, so "sites/a///" and "sites/a" both
            // become "sites/a/"; an empty or null folder becomes "".
            _blobBaseFolder = !string.IsNullOrEmpty(blobBaseFolder) ? blobBaseFolder.TrimEnd('/') + "/" : "";
        }

        public async Task CopyToAsync(IStoreAccess other, DownSyncInfo differenceSet = null, bool deleteNotCopyedFilesInTarget = false, Action<double, string> progressCallback = null)
        {
            // Without a difference set the delete stage would have nothing to act on, so the
            // target is asked to compare itself against this store.
            if (deleteNotCopyedFilesInTarget && differenceSet == null)
            {
                differenceSet = await other.FindDifferencesAsync(this);
            }
            // A no-op callback lets the copy lambda report progress without null checks.
            var progress = progressCallback ?? ((p, n) => { });

            if (other is AzureBlobStoreAccess)
            {
                var access = other as AzureBlobStoreAccess;

                using (new Timer(MessageQueue, "CopyTo Async", string.Format("{0} -> {1}", StoreUri.AbsoluteUri, other.StoreUri.AbsoluteUri)))
                {
                    var blobsCopied = 0;
                    var blobsTotal = 0;


                    // Unbounded parallelism (-1) lets every posted copy request run at once; the
                    // async lambda keeps each item in the block until its copy call returns.
                    var copyblock = new ActionBlock<Tuple<CloudBlockBlob, CloudBlockBlob>>(async tuple =>
                    {
                        var copyTask = tuple.Item2.StartCopyAsync(tuple.Item1);
                        // The fraction is taken when the copy starts and reported once it returns;
                        // with four copies, the third to start reports 0.75. When the list is
                        // empty nothing is posted, so the division by zero never runs.
                        var progressDone = (double)Interlocked.Increment(ref blobsCopied) / blobsTotal;

                        await copyTask;
                        progress(progressDone, tuple.Item2.Name);
                    }, new ExecutionDataflowBlockOptions
                        {MaxDegreeOfParallelism = -1});

                    Func<CloudBlockBlob, Task> deleteBlob = blob => blob.DeleteIfExistsAsync();
                    var deleteblock = new ActionBlock<CloudBlockBlob>(deleteBlob,
                        new ExecutionDataflowBlockOptions {MaxDegreeOfParallelism = -1});

                    // ToList materialises the paths so their count can set blobsTotal before any
                    // copy runs.
                    var copies = (differenceSet == null
                        ? GetAllFileProfiles().Select(p => p.Path)
                        : differenceSet.FileInserts.Concat(differenceSet.FileUpdates).Select(i => i.Path)).ToList();
                    // The total is known before the first copy starts.
                    blobsTotal = copies.Count;

                    foreach (var profile in copies)
                    {
                        var newpath = access.GetBlobReference(profile);
                        var oldpath = GetBlobReference(profile);
                        copyblock.Post(new Tuple<CloudBlockBlob, CloudBlockBlob>(oldpath, newpath));
                    }

                    // Deletions are taken from the difference set whenever one is present, whether
                    // or not the delete flag was passed.
                    if (differenceSet != null)
                    {
                        foreach (var file in differenceSet.FileDeletes)
                        {
                            deleteblock.Post(access.GetBlobReference(file));
                        }
                    }
                    // Both blocks must be marked complete, or their Completion tasks never finish
                    // and the await below would hang.
                    deleteblock.Complete();
                    copyblock.Complete();

                    // A fault in either block faults its Completion, so WhenAll rethrows it here.
                    await Task.WhenAll(copyblock.Completion, deleteblock.Completion);
                }
            }
            else if (other is FileSystemAccess)
            {
                var copies = differenceSet == null
                    ? GetAllFileProfiles().Select(p => p.Path)
                    : differenceSet.FileInserts.Concat(differenceSet.FileUpdates).Select(i => i.Path);

                // The lambda returns DownloadToFileAsync's task, so the Func-based ActionBlock
                // overload is chosen and each download is awaited; FileMode.Create overwrites
                // existing files. No progress is reported in this branch.
                var copyblock = new ActionBlock<Tuple<CloudBlockBlob, string>>(tuple => tuple.Item1.DownloadToFileAsync(tuple.Item2, FileMode.Create), new ExecutionDataflowBlockOptions { MaxDegreeOfParallelism = 50 });
                // File.Delete does not throw when the file is already missing.
                var deleteblock = new ActionBlock<string>(blob => File.Delete(blob), new ExecutionDataflowBlockOptions { MaxDegreeOfParallelism = 50 });

                foreach (var path in copies)
                {
                    var blobReference = GetBlobReference(path);
                    var filePath = ((FileSystemAccess)other).GetAbsolutePath(path);
                    var directory = Path.GetDirectoryName(filePath);
                    // The directory is created on the posting thread before the download is
                    // queued, so the file can be created in it.
                    Directory.CreateDirectory(directory);
                    copyblock.Post(new Tuple<CloudBlockBlob, string>(blobReference, filePath));
                }

                if (differenceSet != null)
                {
                    foreach (var file in differenceSet.FileDeletes)
                    {
                        deleteblock.Post(((FileSystemAccess) other).GetAbsolutePath(file));
                    }
                }

                deleteblock.Complete();
                copyblock.Complete();

                await Task.WhenAll(copyblock.Completion, deleteblock.Completion);
            }
            else
            {
                throw new NotImplementedException("Only AzureBlobStorageAccessImplemented");
            }
        }

        public async Task<string> GetFileContentAsync(string storePath)
        {
            using (new Timer(MessageQueue, "GetFileContent Async", storePath))
            {
                var blob = GetBlobReference(storePath);
                return await blob.DownloadTextAsync();
            }
        }

        public Task<string> LockContainerAsync()
        {
            // Acquires a 60-second container lease and returns its id; a holder must call
            // RenewLock before it runs out or another caller can take the container.
            return _container.AcquireLeaseAsync(TimeSpan.FromSeconds(60), null);
        }

        public Task RenewLock(string leaseId)
        {
            return _container.RenewLeaseAsync(AccessCondition.GenerateLeaseCondition(leaseId));
        }

        [Obsolete("Use ReleaseContainer instead.")]
        public Task ReleaseConatiner(string leaseId)
        {
            return ReleaseContainer(leaseId);
        }

        public Task ReleaseContainer(string leaseId)
        {
            return _container.ReleaseLeaseAsync(AccessCondition.GenerateLeaseCondition(leaseId));
        }

        public IEnumerable<IStoreAccess> GetSubBlobAccesses()
        {
            // Listing without flattening yields one CloudBlobDirectory per immediate sub-folder;
            // each Prefix already ends with '/', so it becomes the new store's base folder as is.
            // The sequence is lazy, and each item runs the constructor's CreateIfNotExists.
            return _container.ListBlobs(_blobBaseFolder, false, BlobListingDetails.None, null, null).OfType<CloudBlobDirectory>()
                .Select(l => new AzureBlobStoreAccess(_store, _container.Name, _tempFolder, l.Prefix));
        }

        public void UploadFile(string storePath, Func<Stream> streamProvider, string leaseid = null)
        {
            using (new Timer(MessageQueue, "UPLOAD", storePath))
            {
                // Without a temp folder the caller's stream goes straight to the blob, guarded by
                // the lease when an id is given.
                if (_tempFolder == null)
                {
                    try
                    {
                        var blob = GetBlobReference(storePath);

                        using (var stream = streamProvider.Invoke())
                        {
                            blob.UploadFromStream(stream, leaseid == null ? null : AccessCondition.GenerateLeaseCondition(leaseid));
                        }
                    }
                    catch (Exception) //most likely a lease failure
                    {
                        // MessageQueue may be null, in which case the failure is only rethrown.
                        MessageQueue?.Enqueue(string.Format("Failed uploading '{0}'", storePath));
                        throw;
                    }
                }
                else
                {
                    var tempPath = CopyToTempPath(streamProvider);
                    // A null path means the provider returned no stream or the copy failed; in
                    // that case nothing is uploaded and no exception reaches the caller.
                    if (tempPath != null)
                    {
                        try
                        {
                            var blob = GetBlobReference(storePath);
                            using (var fileStream = new FileStream(tempPath, FileMode.Open))
                            {
                                blob.UploadFromStream(fileStream);
                            }
                        }
                        catch (Exception)
                        {
                            MessageQueue?.Enqueue(string.Format("Failed uploading '{0}'", storePath));
                            throw;
                        }
                        finally
                        {
                            // The temp file is removed whether the upload succeeded or threw.
                            File.Delete(tempPath);
                        }
                    }
                }
            }
        }

        public void DeleteFile(string storePath)
        {
            using (new Timer(MessageQueue, "DELETE", storePath))
            {
                var blob = GetBlobReference(storePath);
                // A missing blob is not an error.
                blob.DeleteIfExists();
            }
        }

        public async Task CopyFileAsync(string storePathOld, string storePathNew)
        {
            using (new Timer(MessageQueue, "Copy", storePathOld))
            {
                var oldBlob = GetBlobReference(storePathOld);
                var newBlob = GetBlobReference(storePathNew);
                // This is a server-side copy within the container; the await covers the copy
                // request, not a download by this process.
                await newBlob.StartCopyAsync(oldBlob);
            }
        }

        public void RenameFile(string storePathOld, string storePathNew)
        {
            using (new Timer(MessageQueue, "RENAME", storePathOld))
            {
                var oldBlob = GetBlobReference(storePathOld);
                var newBlob = GetBlobReference(storePathNew);
                // Wait blocks the caller until the copy request returns, and any failure surfaces
                // wrapped in an AggregateException before the source is deleted.
                newBlob.StartCopyAsync(oldBlob).Wait();


                oldBlob.DeleteIfExists();
            }
        }


        public bool HasFile(string storePath)
        {
            using (new Timer(MessageQueue, "HASFILE", storePath))
            {
                var blob = GetBlobReference(storePath);
                return blob.Exists();
            }
        }


        public void DeleteDirectory(string storePath)
        {
            using (new Timer(MessageQueue, "DELETE", storePath))
            {
                var blobs = GetBlobsForStoreDirectory(storePath);

                // Each listed blob is deleted in parallel with Delete, so one that fails or
                // disappears after listing throws, and Parallel.ForEach reports it in an
                // AggregateException.
                Parallel.ForEach(blobs, f => f.Delete());
            }
        }

        public void RenameDirectory(string storeDirectoryPathOld, string storeDirectoryPathNew)
        {
            using (new Timer(MessageQueue, "RENAME", storeDirectoryPathOld))
            {
                var blobs = GetBlobsForStoreDirectory(storeDirectoryPathOld);

                // Each blob keeps its path below the old folder; RenameBlob copies it under the
                // new folder and deletes the original.
                Parallel.ForEach(
                    blobs,
                    f => RenameBlob(f, storeDirectoryPathOld, storeDirectoryPathNew)
                );
            }
        }

        public bool TryAcquireLease(string storePath, TimeSpan? leaseTime, out string leaseId)
        {
            using (new Timer(MessageQueue, "GETFILELEASE", storePath))
            {
                var blob = GetBlobReference(storePath);

                try
                {
                    leaseId = blob.AcquireLease(leaseTime, null);
                    return true;
                }
                catch (StorageException e)
                {
                    // HTTP 409 Conflict means the blob already has an active lease, which is
                    // reported as false; every other storage error propagates.
                    if (e.RequestInformation.HttpStatusCode == 409)
                    {
                        leaseId = null;
                        return false;
                    }
                    throw;
                }
            }
        }

        public async Task Touch(string storePath, bool clearContent)
        {
            var blob = GetBlobReference(storePath);

            if (clearContent)
            {
                // Uploading an empty stream replaces the content with zero bytes.
                await blob.UploadFromStreamAsync(new MemoryStream());
            }
            else
            {
                //dont remove the attribute fetch and set cache control, it will replace MD5, lenght and stuff..
                await blob.FetchAttributesAsync();
                blob.Properties.CacheControl = "public, max-age=0";
                await blob.SetPropertiesAsync();
            }
        }

        public override IEnumerable<IFileProfile> GetAllFileProfiles()
        {
            using (new Timer(MessageQueue, "GETALL", "*"))
            {
                // With base folder "sites/a/" the index is 8, so blob "sites/a/css/site.css"
                // yields store path "css\site.css".
                var storePathIndex = string.IsNullOrEmpty(_blobBaseFolder) ? 0 : _blobBaseFolder.Length;
                // A flat recursive listing under the base folder; OfType keeps only block blobs.
                // The method is an iterator, so nothing is listed until enumeration starts.
                var allWebsiteBlobs = _container.ListBlobs(_blobBaseFolder, true, BlobListingDetails.Metadata).OfType<CloudBlockBlob>();

                foreach (var blob in allWebsiteBlobs)
                {
                    string storePath = blob.Name.Substring(storePathIndex).Replace("/", "\\");
                    if (string.IsNullOrEmpty(blob.Properties.ContentMD5))
                    {
                        //we need an content md5 ref the syncable item, download and reupload it.
                        FixMissingMD5(storePath);
                        // The repaired blob is fetched again through GetFileProfile so the profile
                        // carries the new checksum.
                        yield return GetFileProfile(storePath);
                    }
                    else
                    {
                        yield return new FileProfile(storePath, blob.Properties.ContentMD5, blob.Properties.Length, blob.Properties.LastModified, blob.Properties.ETag);
                    }
                }
            }
        }

        public Task DownloadToStreamAsync(string storePath, Stream target)
        {
            var blob = GetBlobReference(storePath);
            // The APM download is wrapped as a Task; the target stream stays open and belongs to
            // the caller.
            var task = blob.BeginDownloadToStream(target, null, null);
            return Task.Factory.FromAsync(task, blob.EndDownloadToStream);
        }

        public Func<Stream> GetFileStreamProvider(string storePath, bool asMemoryStream = true)
        {
            // Every call of the returned delegate downloads afresh, and the caller must dispose
            // the stream it gets.
            return () =>
            {
                using (new Timer(MessageQueue, "GET STREAM", storePath))
                {
                    var blob = GetBlobReference(storePath);

                    if (asMemoryStream)
                    {
                        var memStream = new MemoryStream();
                        blob.DownloadToStream(memStream);
                        // Rewinding lets readers start at the first byte instead of the end that
                        // the download left.
                        memStream.Position = 0;

                        return memStream;
                    }

                    // OpenRead returns a stream that reads from the blob, so the Timer scope here
                    // covers only opening it.
                    return blob.OpenRead();
                }
            };
        }


        public override Uri StoreUri
        {
            get
            {
                if (string.IsNullOrEmpty(_blobBaseFolder))
                    return _container.Uri;

                // With base folder "sites/a/", this gives the container URI followed by
                // "/sites/a/".
                return new Uri(_container.Uri.AbsoluteUri + "/" + _blobBaseFolder);
            }
        }

        public CloudBlockBlob GetBlobReference(string storePath)
        {
            // Leading backslashes are rejected, while a leading '/' is trimmed below.
            if (storePath.StartsWith("\\"))
            {
                throw new ArgumentException("Store paths should not start with \\");
            }
            // With base "sites/a/", "img\logo.png" becomes "sites/a/img/logo.png"; a null base
            // folder formats as empty.
            var blobRef = string.Format("{0}{1}", _blobBaseFolder, storePath.Replace("\\", "/").TrimStart('/'));
            return _container.GetBlockBlobReference(blobRef);
        }

        private IEnumerable<CloudBlockBlob> GetBlobsForStoreDirectory(string storeDirectoryPath)
        {
            // The prefix ends with '/', so sibling names that start with the same text don't match.
            var fullBlobsFolder = string.Format("{0}{1}/", _blobBaseFolder, storeDirectoryPath.Replace("\\", "/").TrimEnd('/'));
            // Listing is flat and recursive, so blobs in nested sub-folders are included.
            return _container.ListBlobs(fullBlobsFolder, true).OfType<CloudBlockBlob>();
        }

        private void RenameBlob(CloudBlockBlob oldBlob, string storeDirectoryPathOld, string storeDirectoryPathNew)
        {
            var blobFolderPathSize = _blobBaseFolder.Length;
            // With base "sites/a/", blob "sites/a/img/x/logo.png" gives "img\x\logo.png".
            var fullStorePath = oldBlob.Name.Substring(blobFolderPathSize).Replace("/", "\\");

            // Stripping the old directory by length assumes the name starts with it in the same
            // form: old "img" leaves "\x\logo.png", and new "media" then yields
            // "media\x\logo.png".
            var relativeFileName = fullStorePath.Substring(storeDirectoryPathOld.Length);

            var newPath = storeDirectoryPathNew + relativeFileName;

            var newBlob = GetBlobReference(newPath);
            newBlob.StartCopyAsync(oldBlob).Wait();

            oldBlob.Delete();
        }

        public IFileProfile GetFileProfile(string storePath)
        {
            CloudBlockBlob blob = GetBlobReference(storePath);
            try
            {
                blob.FetchAttributes();
                // After re-uploading, the attributes are fetched again so the profile carries the new
                // checksum, or none if the repair failed.
                if (string.IsNullOrEmpty(blob.Properties.ContentMD5))
                {
                    FixMissingMD5(storePath);
                    blob.FetchAttributes();
                }
                return new FileProfile(storePath, blob.Properties.ContentMD5, blob.Properties.Length,
                    blob.Properties.LastModified, blob.Properties.ETag);
            }
            catch
            {
                // Any failure, such as a missing blob making FetchAttributes throw, yields a
                // profile holding only the path.
                return new FileProfile(storePath);
            }
        }

        public Task UploadFromStreamAsync(string storePath, Stream source)
        {
            var blob = GetBlobReference(storePath);
            return blob.UploadFromStreamAsync(source);
        }

        public Task UploadFileAsync(string storePath, Func<Stream> streamProvider)
        {
            // The Timer scope ends when the task is returned, not when the upload finishes.
            using (new Timer(MessageQueue, "UPLOAD Async", storePath))
            {
                // The stream is opened before the try so the catch can dispose it if starting the
                // upload throws.
                var stream = streamProvider.Invoke();

                try
                {
                    var blob = GetBlobReference(storePath);
                    var task = blob.BeginUploadFromStream(stream, null, new BlobRequestOptions
                        {RetryPolicy = new LinearRetry(TimeSpan.FromMilliseconds(100), 3), StoreBlobContentMD5 = true},
                        null, null, null);
                    // The stream is disposed once the upload ends, whether it succeeded or failed, and
                    // the upload's own outcome is returned.
                    return Task.Factory.FromAsync(task, blob.EndUploadFromStream).ContinueWith(t => { stream.Dispose(); return t; }).Unwrap();
                }
                catch (Exception)
                {
                    MessageQueue?.Enqueue(string.Format("Failed Async uploading '{0}'", storePath));

                    stream.Dispose();
                    throw;
                }
            }
        }

        private void FixMissingMD5(string storepath)
        {
            Trace.TraceWarning(
                "The file '{0}' do not have a ContentMD5, Downloading and uploading the file again",
                storepath);

            // The file is spooled to disk, to the system's temp folder when the store has none, so
            // the re-upload can compute a fresh MD5.
            var path = Path.Combine(_tempFolder?.FullName ?? Path.GetTempPath(), Path.GetRandomFileName());

            using (var fileStream = new FileStream(path, FileMode.Create, FileAccess.Write))
                using (var stream = GetFileStreamProvider(storepath, false)())
                    stream.CopyTo(fileStream);

            // UploadFile may spool the file once more through _tempFolder before sending it.
            UploadFile(storepath, () => new FileStream(path, FileMode.Open, FileAccess.Read));
            File.Delete(path);

            var blob = GetBlobReference(storepath);
            // Attributes are refetched so the check below sees what the service now stores.
            blob.FetchAttributes();
            if (string.IsNullOrEmpty(blob.Properties.ContentMD5))
            {
                Trace.TraceError("The file '{0}' do still not have a MD5, RESOLVE, Downloading and uploading the file again", storepath);
            }
        }

        private string CopyToTempPath(Func<Stream> streamProvider)
        {
            // Callers reach this only when _tempFolder is set; FileMode.CreateNew below fails if
            // the random name already exists, and that failure returns null.
            string tempPath = Path.Combine(_tempFolder.FullName, Path.GetRandomFileName());
            try
            {
                using (var readstream = streamProvider.Invoke())
                {
                    if (readstream == null)
                    {
                        return null;
                    }
                    using (var writestream = new FileStream(tempPath, FileMode.CreateNew))
                    {
                        byte[] buffer = new byte[8192];
                        while (true)
                        {
                            // Reads in 8192-byte chunks until Read returns 0; the final
                            // zero-length Write changes nothing.
                            var red = readstream.Read(buffer, 0, 8192);
                            writestream.Write(buffer, 0, red);
                            if (red == 0)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("Failed to copy to temp location '{0}' with following exception: {1}", tempPath, e);
                return null;
            }
            return tempPath;
        }

        public async Task DeleteFilesOlderThan(TimeSpan time)
        {
            using(new Timer(MessageQueue, "DeleteFilesOlderThan Async", _blobBaseFolder))
            {
                // With time set to seven days, blobs last modified more than seven days before now
                // are deleted.
                var limit = DateTime.UtcNow - time;

                // A blob without a LastModified value compares as false and is kept.
                Func<CloudBlockBlob, bool> shouldBeDeleted = f => limit > f.Properties.LastModified;
                var allWebsiteBlobs = _container.ListBlobs(_blobBaseFolder, true, BlobListingDetails.Metadata).OfType<CloudBlockBlob>();

                // With default options the block deletes one blob at a time; a failing DeleteAsync
                // faults the block, and the await below rethrows.
                var deleteBlock = new ActionBlock<CloudBlockBlob>(blob => blob.DeleteAsync());

                foreach (var blob in allWebsiteBlobs.Where(shouldBeDeleted))
                {
                    Trace.TraceInformation("Cleaning out old file: {0}", blob.Uri);
                    deleteBlock.Post(blob);
                }

                deleteBlock.Complete();

                await deleteBlock.Completion;
            }
        }
    }
}
