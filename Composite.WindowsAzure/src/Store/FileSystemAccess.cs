using Composite.WindowsAzure.Store.DownSync;
using Composite.WindowsAzure.Store.Internals;
using Composite.WindowsAzure.Store.Plugin;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Composite.WindowsAzure.Store
{
    /// <summary>
    /// The store access of a local folder; store paths are relative to it and use '\'.
    /// </summary>
    public class FileSystemAccess : BaseStoreAccess, IStoreAccess
    {
        private readonly DirectoryInfo _directory;

        public FileSystemAccess(DirectoryInfo directory)
        {
            _directory = directory;
        }

        public string GetAbsolutePath(string storePath)
        {
            return Path.Combine(_directory.FullName, storePath.Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar));
        }

        public override Uri StoreUri => new Uri(_directory.FullName.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);

        public override IEnumerable<IFileProfile> GetAllFileProfiles()
        {
            return LocalFileUtils.GetAllLocalFileProfiles(_directory);
        }

        public IFileProfile GetFileProfile(string storePath)
        {
            return HasFile(storePath)
                ? LocalFileUtils.GetAllLocalFileProfiles(_directory).First(p => p.Path.Equals(storePath.Replace('/', '\\').TrimStart('\\'), StringComparison.OrdinalIgnoreCase))
                : new FileProfile(storePath);
        }

        public void UploadFile(string storePath, Func<Stream> streamProvider, string leaseId = null)
        {
            using (var source = streamProvider())
            {
                if (source != null) WriteFile(storePath, source);
            }
        }

        public Task UploadFromStreamAsync(string storePath, Stream source)
        {
            WriteFile(storePath, source);
            return Task.FromResult<object>(null);
        }

        private void WriteFile(string storePath, Stream source)
        {
            var path = GetAbsolutePath(storePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var target = new FileStream(path, FileMode.Create))
            {
                source.CopyTo(target);
            }
        }

        public void DeleteFile(string storePath)
        {
            File.Delete(GetAbsolutePath(storePath));
        }

        public void RenameFile(string storePathOld, string storePathNew)
        {
            var newPath = GetAbsolutePath(storePathNew);
            Directory.CreateDirectory(Path.GetDirectoryName(newPath));
            File.Move(GetAbsolutePath(storePathOld), newPath);
        }

        public bool HasFile(string storePath)
        {
            return File.Exists(GetAbsolutePath(storePath));
        }

        public void DeleteDirectory(string storePath)
        {
            var path = GetAbsolutePath(storePath);
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }

        public void RenameDirectory(string storePathOld, string storePathNew)
        {
            Directory.Move(GetAbsolutePath(storePathOld), GetAbsolutePath(storePathNew));
        }

        public IEnumerable<IStoreAccess> GetSubBlobAccesses()
        {
            return _directory.Exists ? _directory.GetDirectories().Select(d => new FileSystemAccess(d)) : Enumerable.Empty<IStoreAccess>();
        }

        public Task<string> GetFileContentAsync(string storePath)
        {
            return Task.FromResult(File.ReadAllText(GetAbsolutePath(storePath)));
        }

        public Func<Stream> GetFileStreamProvider(string storePath, bool asMemoryStream = true)
        {
            var path = GetAbsolutePath(storePath);
            return () => asMemoryStream ? new MemoryStream(File.ReadAllBytes(path)) : (Stream)File.OpenRead(path);
        }

        public async Task DownloadToStreamAsync(string storePath, Stream stream)
        {
            using (var source = File.OpenRead(GetAbsolutePath(storePath)))
            {
                await source.CopyToAsync(stream);
            }
        }

        public Task Touch(string storePath, bool clearContent)
        {
            var path = GetAbsolutePath(storePath);
            if (clearContent) File.WriteAllBytes(path, new byte[0]);
            else File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
            return Task.FromResult<object>(null);
        }

        public Task DeleteFilesOlderThan(TimeSpan time)
        {
            var limit = DateTime.UtcNow - time;
            if (_directory.Exists)
            {
                foreach (var file in _directory.GetFiles("*", SearchOption.AllDirectories).Where(f => f.LastWriteTimeUtc < limit))
                    file.Delete();
            }
            return Task.FromResult<object>(null);
        }

        public Task CopyToAsync(IStoreAccess other, DownSyncInfo differenceSet = null, bool deleteNotCopyedFilesInTarget = false, Action<double, string> progressCallback = null)
        {
            // Copies run from a blob store into a folder (AzureBlobStoreAccess.CopyToAsync), not the
            // other way.
            throw new NotImplementedException("Only AzureBlobStorageAccess copies");
        }
    }
}
