using System;
using Microsoft.WindowsAzure.Storage;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Composite.WindowsAzure.Store
{
    /// <summary>
    /// Unsafe code for Locking a <see cref="AzureBlobStoreAccess" />
    /// </summary>
    /// <remarks>SHOULD NOT be refactored into a collection, nor a instance variable as it would break a fragile connection! (A bug in the Microsoft.WindowsAzure.Storage v. 8.0.1  library)</remarks>
    public class AzureBlobStoreAccessLock : IDisposable
    {
        /// <summary>
        /// Holds a container lease and renews it every 40 seconds on a dedicated thread until
        /// disposed.
        /// </summary>
        private readonly AzureBlobStoreAccess _access;
        private readonly string _leaseId;

        private Thread _renewalThread;

        public bool HasLease
        {
            get { return _leaseId != null; }
        }

        /// <summary>
        /// this will hang if the lock on container isn't available until it is...
        /// </summary>
        public static async Task<AzureBlobStoreAccessLock> GetLock(AzureBlobStoreAccess access)
        {
            // Retries every 5 seconds while the container is leased elsewhere (HTTP 409), and also
            // when a null lease comes back. Any other storage error propagates.
            string locker = null;
            while (locker == null)
            {
                try
                {
                    locker = await access.LockContainerAsync();
                }
                catch (StorageException e)
                {
                    if (e.RequestInformation.HttpStatusCode != (int)HttpStatusCode.Conflict)
                    {
                        throw;
                    }
                }

                if (locker == null)
                {
                    await Task.Delay(5000);
                }
            }
            return new AzureBlobStoreAccessLock(access, locker);
        }

        public AzureBlobStoreAccessLock(AzureBlobStoreAccess access, string lease = null)
        {
            _access = access;

            // With no lease given, this blocks on a single acquisition attempt. A null result
            // leaves the object without a lease and without renewal.
            _leaseId = lease ?? access.LockContainerAsync().Result;

            if (HasLease)
            {
                // This loop never ends on its own. Because it is a foreground thread, an
                // undisposed lock keeps renewing and keeps the process alive.
                _renewalThread = new Thread(() =>
                {
                    while (true)
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(40));
                        _access.RenewLock(_leaseId);
                    }
                });
                _renewalThread.Name = "AzureBlobStoreAccessLock";
                _renewalThread.Start();
            }
        }

        // Flag: Has Dispose already been called?
		private bool _disposed;

		// Public implementation of Dispose pattern callable by consumers.
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		// Protected implementation of Dispose pattern.
		protected virtual void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{
					if (_renewalThread != null)
					{
					    // Renewal is stopped before the release so that no renewal runs against a
					    // released lease.
					    _renewalThread.Abort();
					    _access.ReleaseContainer(_leaseId).Wait();
					    _renewalThread = null;
					}
				}


				_disposed = true;
			}
		}

		~AzureBlobStoreAccessLock()
		{
		    // The managed branch is skipped here, so the lease is released only by an explicit
		    // Dispose.
		    Dispose(false);
		} 
    }

}
