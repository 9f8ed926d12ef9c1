/*
 * Lets down-sync runs reuse downloaded files by mapping a key, built from the file name and its
 * MD5, to a temp file location. It also hands out one lock per key so that only one download runs
 * for a key at a time. A caller builds the key with GetCacheKey, enters that key's critical
 * section, and tries GetCopyFromCache. If that fails, it downloads the file and passes it to
 * AddToCacheOrDelete. Both maps are static and shared across the app domain.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Composite.WindowsAzure.Util;

namespace Composite.WindowsAzure.Store.DownSync
{
    /// <summary>
    /// Implements the caching of downloaded remote files.
    /// </summary>
    public static class DownSyncCache
    {
        private static readonly ConcurrentDictionary<string /* cacheKey */, AwaitableCriticalSection> _downloadLocks = new ConcurrentDictionary<string, AwaitableCriticalSection>();
        private static readonly ConcurrentDictionary<string /* cacheKey */, string /* cachedFileLocation */> _files = new ConcurrentDictionary<string, string>();

        private static int _cacheHits;
        private static int _redownloads;

        internal const int MaximumSizeForCachedResponse = 10 * 1024 * 1024; // 10 MB

        static DownSyncCache()
        {
            // Cached temp files are removed when the domain unloads. The map is emptied first, and
            // an exception from any delete ends the cleanup without leaving the handler.
            AppDomain.CurrentDomain.DomainUnload += (sender, args) =>
                {
                    try
                    {
                        var paths = _files.Values.ToList();
                        _files.Clear();

                        foreach (var file in paths)
                        {
                            File.Delete(file);
                        }

                    }
                    catch (Exception)
                    {
                        return;
                    }
                };
        }

        public static String GetCopyFromCache(String cacheKey, long length)
        {
            // Files over 10 MB (10,485,760 bytes) are never cached, so the lookup is skipped. A 12
            // MB file, for example, always returns null.
            if (length > MaximumSizeForCachedResponse)
            {
                return null;
            }

            string tempLocation;
            bool hasCachedResponse = _files.TryGetValue(cacheKey, out tempLocation);
            if (hasCachedResponse)
            {
                long cachedLength = new FileInfo(tempLocation).Length;
                // A size mismatch means the stored copy is not the requested version, so the
                // caller gets null and must download the file.
                if (cachedLength != length)
                {
                    Trace.TraceError("Incorrect cached file version for key '{0}'. Expected '{1}', actual '{2}'", cacheKey, length, cachedLength);
                    return null;
                }

                Interlocked.Increment(ref _cacheHits);
            }

            return hasCachedResponse ? tempLocation : null;
        }

        public static void AddToCacheOrDelete(String cacheKey, String tempFile)
        {
            long length = new FileInfo(tempFile).Length;
            // TryAdd fails when the key is already present, so the first stored copy wins and the
            // new temp file is deleted. A file over the size limit is also deleted.
            if ((length > MaximumSizeForCachedResponse)
                || !_files.TryAdd(cacheKey, tempFile))
            {
                File.Delete(tempFile);                
                Interlocked.Increment(ref _redownloads);                
            }
        }
        
        public static AwaitableCriticalSection GetDownloadCriticalSection(string cacheKey)
        {
            // GetOrAdd stores one section instance per key, so every caller for that key shares
            // the same instance even when concurrent calls race to create it.
            return _downloadLocks.GetOrAdd(cacheKey, c => new AwaitableCriticalSection());
        }

        public static string GetCacheKey(FileDownloadInfo fileDownloadInfo)
        {
            if(String.IsNullOrEmpty(fileDownloadInfo.ContentMD5))
            {
                Trace.TraceError("No ContentMD5 is set for file '{0}'", fileDownloadInfo.Path);
            }

            // A path "img/logo.png" with MD5 "abc=" gives the key "logo.pngabc=". With no MD5, the
            // key is just the file name.
            return Path.GetFileName(fileDownloadInfo.Path) + fileDownloadInfo.ContentMD5;
        }

        /// <summary>
        /// Clears local information about cache - need to call if you recreated the cache directory
        /// </summary>
        public static void ClearSynchronizationInfo()
        {
            // The cached file map goes too, as its files went with the directory.
            _downloadLocks.Clear();
            _files.Clear();
        }
    }
}
