using Composite.WindowsAzure.Store.DownSync;
using Composite.WindowsAzure.Store.Plugin;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

namespace Composite.WindowsAzure.Store
{
    /// <summary>
    /// Shared logic for stores that can list their file profiles, including comparing two stores to
    /// plan a sync.
    /// </summary>
    public abstract class BaseStoreAccess
    {
        /// <summary>
        /// Logs a start message on creation and the elapsed time on dispose; with no message queue
        /// it does nothing.
        /// </summary>
        protected class Timer : System.IDisposable
        {
            readonly ConcurrentQueue<string> _messageQueue;
            readonly string _action;
            readonly string _storePath;
            readonly System.DateTime _start;

            public Timer(ConcurrentQueue<string> messageQueue, string action, string storePath)
            {
                if (messageQueue != null)
                {
                    _messageQueue = messageQueue;
                    _action = action;
                    _storePath = storePath;
                    _start = System.DateTime.Now;
                    _messageQueue.Enqueue(string.Format("{0} {1} (starting)", _action, _storePath));
                }
            }

            public void Dispose()
            {
                if (_messageQueue != null)
                {
                    // Whole milliseconds, right-aligned to 9 characters so log lines line up; a
                    // duration under 1 ms formats as an empty string.
                    var took = (System.DateTime.Now - _start).TotalMilliseconds.ToString("#########");
                    _messageQueue.Enqueue(string.Format("{0}ms {1} {2}", took.PadLeft(9), _action, _storePath));
                }
            }
        }

        /// <summary>
        /// Queue receiving timing messages of store operations
        /// </summary>
        public ConcurrentQueue<string> MessageQueue { protected get; set; }

        /// <summary>
        /// Return an Enumerable of all the file profiles, potentially expensive
        /// </summary>
        public abstract System.Collections.Generic.IEnumerable<IFileProfile> GetAllFileProfiles();

        /// <summary>
        /// Create an URI of the current store path
        /// </summary>
        public abstract System.Uri StoreUri { get; }

        /// <summary>
        /// find the different between the two providers and generate a Info object detailing what to add/update/delete and download
        /// </summary>
        public async Task<DownSyncInfo>
            FindDifferencesAsync(IStoreAccess other)
        {
            using (new Timer(MessageQueue, "FindDifferences Async",
                string.Format("{0} -> {1}", StoreUri.AbsoluteUri, other.StoreUri.AbsoluteUri)))
            {

                // Both listings run at the same time because each may be expensive.
                var localFilesTask = Task.Run(() => GetAllFileProfiles());
                var remoteFilesTask = Task.Run(() => other.GetAllFileProfiles());
                
                var allFilesInLocalStore = new System.Collections.Generic.List<IFileProfile>(await localFilesTask);
                var allFilesInRemoteStore = new System.Collections.Generic.List<IFileProfile>(await remoteFilesTask);
                
                // Paths are compared exactly, including case, and each filter scans the other
                // list, so cost grows with the product of the two file counts.
                var onlyInLocal =
                    allFilesInLocalStore.Where(f => !allFilesInRemoteStore.Any(g => g.Path == f.Path));

                var onlyInRemote =
                    allFilesInRemoteStore.Where(f => !allFilesInLocalStore.Any(g => g.Path == f.Path));

                // A file counts as changed only when its path exists on both sides and the content
                // hashes differ; the remote profile, the version to fetch, is the one recorded.
                var changed =
                    allFilesInRemoteStore.Where(
                        f => allFilesInLocalStore.Any(g => f.Path == g.Path && f.ContentMD5 != g.ContentMD5));

                var info = new DownSyncInfo
                    { 
                        FileInserts = onlyInRemote.Select(FileDownloadInfo.FromProfile).ToList(), 
                        FileUpdates = changed.Select(FileDownloadInfo.FromProfile).ToList(),
                        FileDeletes =  onlyInLocal.Select(f => f.Path).ToList() 
                    };
                return info;
            } 
        }

    }

}
