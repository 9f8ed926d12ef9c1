using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Composite.WindowsAzure.Store.Plugin;
using Composite.WindowsAzure.Store.DownSync;
using Composite.WindowsAzure.Store.Tables;
using Composite.WindowsAzure.Store.UpSync.Internals.Manipulations;
using Microsoft.WindowsAzure.ServiceRuntime;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;

namespace Composite.WindowsAzure.Store

{
    /// <summary>
    /// File and directory operations on a storage location, with paths relative to StoreUri.
    /// </summary>
    public interface IStoreAccess
    {
        /// <summary>
        /// Uploads the file to he store.
        /// </summary>
        /// <param name="storePath">The store path.</param>
        /// <param name="streamProvider">The stream provider.</param>
        /// <param name="leaseId">The lease id.</param>
        void UploadFile(string storePath, Func<Stream> streamProvider, string leaseId = null);

        Task UploadFromStreamAsync(string storePath, Stream source);

        /// <summary>
        /// Deletes the file from the store.
        /// </summary>
        /// <param name="storePath">The store path.</param>
        void DeleteFile(string storePath);

        /// <summary>
        /// Renames the file in the store.
        /// </summary>
        /// <param name="storePathOld">The store path old.</param>
        /// <param name="storePathNew">The store path new.</param>
        void RenameFile(string storePathOld, string storePathNew);

        /// <summary>
        /// Determines whether the store has the file.
        /// </summary>
        /// <param name="storePath">The store path.</param>
        /// <returns>
        /// 	<c>true</c> if the store has the specified file; otherwise, <c>false</c>.
        /// </returns>
        bool HasFile(string storePath);

        /// <summary>
        /// Deletes the directory.
        /// </summary>
        /// <param name="storePath">The store path.</param>
        void DeleteDirectory(string storePath);

        /// <summary>
        /// Renames the directory.
        /// </summary>
        /// <param name="storePathOld">The store path old.</param>
        /// <param name="storePathNew">The store path new.</param>
        void RenameDirectory(string storePathOld, string storePathNew);

        /// <summary>
        /// Profiles of every file under this access.
        /// </summary>
        IEnumerable<IFileProfile> GetAllFileProfiles();

        /// <summary>
        /// An access for each sub-location under this one.
        /// </summary>
        IEnumerable<IStoreAccess> GetSubBlobAccesses();
        IFileProfile GetFileProfile(string storePath);

        Task<string> GetFileContentAsync(string storePath);

        /// <summary>
        /// When asMemoryStream is true, the content is intended to be supplied as an in-memory
        /// stream.
        /// </summary>
        Func<Stream> GetFileStreamProvider(string storePath, bool asMemoryStream = true);
        Task DownloadToStreamAsync(string storePath, Stream stream);

        Uri StoreUri { get; }

        /// <summary>
        /// Updates the file at the given path, emptying its content when clearContent is true.
        /// </summary>
        Task Touch(string storePath, bool clearContent);

        Task DeleteFilesOlderThan(TimeSpan time);

        /// <summary>
        /// Computes what has to change for the other store to match this one.
        /// </summary>
        Task<DownSyncInfo> FindDifferencesAsync(IStoreAccess other);

        /// <summary>
        /// Without a difference set, the differences are presumably computed first. The callback
        /// takes a progress value and a message.
        /// </summary>
        Task CopyToAsync(IStoreAccess other, DownSyncInfo differenceSet = null, bool deleteNotCopyedFilesInTarget = false, Action<double, string> progressCallback = null);
    }

    public interface IStoreAccessWithLease : IStoreAccess
    {
        /// <summary>
        /// The Try pattern: a false result means no lease was acquired and leaseId is not usable.
        /// </summary>
        bool TryAcquireLease(string storePath, TimeSpan? leaseTime, out string leaseId);
    }
}
