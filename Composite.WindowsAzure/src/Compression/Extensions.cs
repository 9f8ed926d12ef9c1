using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace Composite.WindowsAzure.Compression
{
    public static class Extensions
    {
        /// <summary>
        /// Split a sequence into into a sequence of sequences of length = size
        /// </summary>
        public static IEnumerable<List<T>> Partition<T>(this IEnumerable<T> sequence, int size)
        {
            List<T> partition = new List<T>(size);
            foreach (T item in sequence)
            {
                partition.Add(item);
                if (partition.Count == size)
                {
                    // A new list is started after each yield, so callers may keep the lists they
                    // have received.
                    yield return partition;

                    partition = new List<T>(size);
                }
            }

            // An empty sequence yields no lists.
            if (partition.Count > 0)
                yield return partition;
        }
    }

    /// <summary>
    /// Extracts archive entries concurrently, with each worker reading through its own ZipArchive
    /// opened from the file path, or through the one archive when made from a stream.
    /// </summary>
    public class ParallelZipArchive : IDisposable
    {
        readonly ZipArchive zip;
        readonly string path;
        /// <summary>
        /// Holds readers that have finished an entry so later entries can reuse them instead of
        /// reopening the file.
        /// </summary>
        ConcurrentQueue<ZipArchive> FreeReaders = new ConcurrentQueue<ZipArchive>();

        /// <summary>
        /// Creates a new instance of the ParallelZipArchive class
        /// </summary>
        /// <param name="stream">The stream from which to read the ZIP archive.</param>
        public ParallelZipArchive(Stream stream)
        {
            zip = new ZipArchive(stream, ZipArchiveMode.Read);
        }

        /// <summary>
        /// Creates a new instance of the ParallelZipArchive class
        /// </summary>
        /// <param name="path">The file path to open.</param>
        public ParallelZipArchive(string path)
        {
            zip = ZipFile.OpenRead(path);
            this.path = path;
        }

        /// <summary>
        /// Extracts all of the files in the archive to a directory on the file system.
        /// </summary>
        public void ExtractToDictionary(string dirpath)
        {
            // Caps the work at 10 entries running at once; the semaphore starts with all 10 slots
            // free.
            var parallelism = 10;
            Semaphore parallelLimit = new Semaphore(parallelism, parallelism);
            var errors = new ConcurrentQueue<Exception>();

            foreach (var entry in zip.Entries.Where(e => e.Name != String.Empty))
            {
                // Blocks until fewer than 10 extractions are running.
                parallelLimit.WaitOne();

                ZipArchive reader = null;
                // A ZipArchive does not allow concurrent use, so each running entry gets its own
                // reader, either a reused one or a new one. Without a path the entries are read
                // from the one archive; workers read their entry before returning, on this thread.
                if (FreeReaders.Count == 0)
                {
                    reader = path == null ? zip : ZipFile.OpenRead(path);
                }
                else
                    FreeReaders.TryDequeue(out reader);

                worker(reader, entry.FullName, dirpath).ContinueWith(t =>
                {
                    // Returns the reader to the pool before freeing the slot, so the next entry
                    // can pick it up; a failed entry is kept to be thrown at the end.
                    if (t.IsFaulted) errors.Enqueue(t.Exception.InnerException);
                    FreeReaders.Enqueue(reader);
                    parallelLimit.Release();
                });
            }

            // Taking all 10 slots can only succeed once every outstanding worker has released its
            // slot, so this waits for all extractions to finish.
            while (parallelism-- > 0)
                parallelLimit.WaitOne();
            parallelLimit.Dispose();

            if (errors.Any()) throw new AggregateException(errors);
        }

        async Task<ZipArchive> worker(ZipArchive archive, string entryname, string path)
        {
            ZipArchiveEntry entry = archive.GetEntry(entryname);
            // Each entry is read fully into memory and then written to disk.
            using (Stream stream = entry.Open())
            {
                // memory may be resizable stream
                MemoryStream ms = new MemoryStream();
                stream.CopyTo(ms);
                ms.Position = 0;

                await Extract(new Tuple<string, Stream>(entry.FullName, ms), path);
            }
            return archive;
        }

        async Task Extract(Tuple<string, Stream> t, string path)
        {
            try
            {
                // A null or empty target means the current directory. The trailing separator stops
                // "C:\out" from matching "C:\outside" in the prefix check below.
                string basePath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    basePath += Path.DirectorySeparatorChar;

                string targetPath = Path.GetFullPath(Path.Combine(basePath, t.Item1));
                // Entries whose resolved path falls outside the target directory, for example
                // through "..", are not written.
                if (!targetPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                    return;

                FileInfo fi = new FileInfo(targetPath);
                // Creates any missing parent directories before the file is opened.
                fi.Directory.Create();
                using (FileStream fp = fi.Create())
                {
                    await t.Item2.CopyToAsync(fp);
                }
            }
            catch (Exception x)
            {
                throw new IOException(string.Format("Failed to extract '{0}'", t.Item1), x);
            }

        }

        public void Dispose()
        {
            foreach (var reader in FreeReaders) reader.Dispose();
            zip.Dispose();
        }
    }
}
