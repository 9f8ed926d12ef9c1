/*
 * Adds helpers on top of IStoreAccess: unzipping an archive into a store in parallel, saving and
 * loading XML documents, and a factory for table repositories. For a zip, the calling thread reads
 * each entry into memory and hands it to a dataflow block that uploads entries concurrently and
 * reports progress as each upload finishes. Saving XML and loading it synchronously each make up
 * to three attempts, 100 ms apart, and log and rethrow the last failure.
 */
using System;
using System.IO;
using Composite.WindowsAzure.Store.Tables;
using Microsoft.WindowsAzure.Storage.Table;
using System.Xml.Linq;
using System.Threading;

using System.IO.Compression;

using System.Linq;

using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Composite.WindowsAzure.Store
{
    public static class ExtensionMethods
    {
        public static ITableStorageRepository<T> CreateTableStorageRepository<T>(this IStorageContext context) where T : TableEntity, new()
        {
            return new TableStorageRepository<T>(context);
        }

        /// <summary>
        /// -1 means unbounded, so calls that pass no options upload with no parallelism limit. The
        /// field is public and mutable, so changing it affects every later call that passes no
        /// options.
        /// </summary>
        public static ExecutionDataflowBlockOptions _defaults = new ExecutionDataflowBlockOptions { MaxDegreeOfParallelism = -1 };

        /// <summary>
        /// Unzip the contents of a ZipArchive to a storeAccess
        /// </summary>
        public static async Task UnZipToStoreAsync(this ZipArchive zip, IStoreAccess storeAccess, IProgressReporter progressReporter = null, ExecutionDataflowBlockOptions options = null)
        {
            // Directory entries have an empty Name, because their full name ends in '/'; only
            // files are uploaded.
            var entries = zip.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).ToArray();

            // check if all items are in a subdirectory. If so, we need to remove it when writing to the storeAccess.
            var dirs =
                entries.Select(f => f.FullName.Split('/'))
                .Where(a => a.Length > 1 && !a[0].Contains('.'))
                .GroupBy(a => a[0])
                .ToList();

            // Example: entries site/a.txt and site/b/c.txt all fall under 'site', so the prefix is
            // 'site/' and they upload as a.txt and b/c.txt. A first segment containing a dot
            // counts as a file name, not a folder, so a top-level file or a second folder leaves
            // the prefix empty.
            string directoryPrefix = "";
            if (dirs.Count == 1 && dirs[0].Count() == entries.Length)
            {
                string directoryName = dirs.First().Key;
                directoryPrefix = directoryName + "/";
            }

            // itemcount counts finished uploads and itemscount counts queued entries, so the total
            // in progress reports keeps growing while entries are still being queued.
            int itemcount = 0;
            int itemscount = 0;
            var actionBlock = new
                ActionBlock<System.Tuple<string, Stream>>
                (async entry =>
                    {
                        await storeAccess.UploadFromStreamAsync(entry.Item1, entry.Item2);
                        if (progressReporter != null)
                        {
                            progressReporter.ReportProgress(++itemcount, itemscount);
                        }
                    },
            options ?? _defaults);

            foreach (var entry in entries)
            {
                // With an empty prefix every entry matches; with a prefix, the check above has
                // already ensured every entry starts with it.
                if (entry.FullName.StartsWith(directoryPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    itemscount++;
                    // Copying the entry into memory on this thread lets the uploads run in
                    // parallel without touching the archive. Each file stays in memory until its
                    // upload finishes.
                    var stream = new MemoryStream();
                    using (var source = entry.Open())
                    {
                        source.CopyTo(stream);
                        stream.Position = 0;
                    }
                    // SendAsync waits while the block is not accepting input, rather than dropping
                    // the item.
                    await actionBlock.SendAsync(new Tuple<string, Stream>(entry.FullName.Substring(directoryPrefix.Length), stream));
                }
            }
            // Completing the block and then awaiting Completion waits for every queued upload; a
            // failed upload faults the block and its exception surfaces here.
            actionBlock.Complete();
            await actionBlock.Completion;
            // A final total/total report means callers see completion even for an empty archive
            // (0, 0).
            if (progressReporter != null) progressReporter.ReportProgress(itemscount, itemscount);
        }

        /// <summary>
        /// Unzip the contents of a files to a storeAccess
        /// </summary>
        public static async Task UnZipToStoreAsync(this FileInfo zipFile, IStoreAccess storeAccess, IProgressReporter progressReporter = null, ExecutionDataflowBlockOptions options = null)
        {
            // The archive is opened here and disposed once its entries are uploaded.
            using (var zip = ZipFile.OpenRead(zipFile.FullName))
                await UnZipToStoreAsync(zip, storeAccess, progressReporter, options);
        }

        public static void SaveXDocument(this IStoreAccess storeAccess, XDocument document, string storePath, string leaseid = null)
        {
            // Uses a factory rather than one stream, so each attempt serializes the document into
            // a fresh stream positioned at the start.
            Func<Stream> getStream = () =>
            {
                Stream stream = new MemoryStream();
                document.Save(stream);
                stream.Position = 0;
                return stream;
            };
            // tries counts down to 2, 1, 0 inside the loop. When the third attempt fails, tries is
            // 0, so the error is logged and rethrown; earlier failures wait 100 ms and retry.
            var tries = 3;
            while (tries-- > 0)
            {
                try
                {
                    storeAccess.UploadFile(storePath, getStream, leaseid);
                    return;
                }
                catch (Exception ex)
                {
                    if (tries == 0)
                    {
                        System.Diagnostics.Trace.TraceError("Failed to get XDocument from Store Stream, got exception: {0}", ex);
                        throw;
                    }
                    Thread.Sleep(100);
                }
            }
        }

        public static async Task<XDocument> GetXDocumentAsync(this IStoreAccess storeAccess, string storePath)
        {
            // Unlike GetXDocument, this makes a single attempt, and the whole blob is buffered in
            // memory before parsing.
            using (var stream = new MemoryStream())
            {
                await storeAccess.DownloadToStreamAsync(storePath, stream);
                stream.Position = 0;
                return XDocument.Load(stream);
            }
        }

        /// <summary>
        /// Retrieve a XDocument from the Store via a XML stream
        /// </summary>
        public static XDocument GetXDocument(this IStoreAccess storeAccess, string storePath)
        {
            var tries = 3;
            while (tries-- > 0)
            {
                try
                {
                    // The provider returns a stream factory, which is called at once; the stream
                    // is disposed after parsing.
                    using (var s = storeAccess.GetFileStreamProvider(storePath, true) ())
                    {
                        return XDocument.Load(s);
                    }
                }
                catch (Exception ex)
                {
                    if (tries == 0)
                    {
                        System.Diagnostics.Trace.TraceError("Failed to get XDocument from Store Stream '{0}', got exception: {1}", storePath,  ex);
                        throw;
                    }
                    Thread.Sleep(100);
                }
            }
            // No path reaches this line, because each attempt either returns or, on the third
            // failure, rethrows.
            return null;
        }
    }
}
