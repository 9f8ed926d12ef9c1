/*
 * Exercises the store layer from end to end: down-sync from a blob container into a local folder,
 * copies from one container to another and to disk, the blob file operations, leases and locks,
 * queues, table repositories, and zip extraction to a store, to disk and over HTTP. xUnit makes a
 * new StorageTests instance for each test, so each test gets a fresh TestStorage with its own
 * container name and temp root, and a store built from it in the constructor. The helpers Put,
 * Get, Write and Read turn strings into blobs or files and back. Sync builds the settings that
 * each down-sync test passes to DownSyncController.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Composite.WindowsAzure.Compression;
using Composite.WindowsAzure.Store;
using Composite.WindowsAzure.Store.DownSync;
using Composite.WindowsAzure.Store.Tables;
using Microsoft.WindowsAzure.Storage.Table;
using Xunit;

namespace Composite.WindowsAzure.Tests
{
    /// <summary>
    /// Base table entity with one string column. The two row types below differ only in how their
    /// table name is found.
    /// </summary>
    public class TextRow : TableEntity
    {
        public string Text { get; set; }
    }

    /// <summary>
    /// The attribute fixes the table name; the test at the end checks that "StorageTestRows"
    /// exists.
    /// </summary>
    [TableName("StorageTestRows")]
    public class NamedRow : TextRow { }

    /// <summary>
    /// No attribute here: the table test expects a table named "PlainRow", so the name comes from
    /// the class name without its "Entity" suffix.
    /// </summary>
    public class PlainRowEntity : TextRow { }

    public class StorageTests
    {
        /// <summary>
        /// A new TestStorage per test instance, so container names and local folders are never
        /// shared between tests.
        /// </summary>
        private readonly TestStorage _t = new TestStorage();
        private readonly AzureStorageStore _store;

        public StorageTests()
        {
            _store = _t.CreateStore();
        }

        /// <summary>
        /// Counts the down-sync callbacks so a test can assert how many of each ran. Downloaded and
        /// Deleted are raised with Interlocked so the counts stay right if those callbacks arrive
        /// from several threads.
        /// </summary>
        private class Updater : IDownSyncStatusUpdater
        {
            public int Started, Ended, Downloaded, Deleted;
            /// <summary>
            /// A hook that runs inside DownsyncStarted; a test uses it to change the store after
            /// the plan is made but before any download runs.
            /// </summary>
            public Action OnStarted = () => { };
            public void DownsyncStarted(DownSyncInfo syncinfo) { Started++; OnStarted(); }
            public void DownsyncEnded(DownSyncInfo end) { Ended++; }
            public void FileDownloaded() { Interlocked.Increment(ref Downloaded); }
            public void FileDeleted() { Interlocked.Increment(ref Deleted); }
        }

        /// <summary>
        /// The text is uploaded as UTF-8, and Wait blocks until the upload is done.
        /// </summary>
        private static void Put(IStoreAccess access, string path, string text) =>
            access.UploadFromStreamAsync(path, new MemoryStream(Encoding.UTF8.GetBytes(text))).Wait();

        private static string Get(IStoreAccess access, string path) => access.GetFileContentAsync(path).Result;

        /// <summary>
        /// File.WriteAllText does not create missing folders, so the parent folder of the nested
        /// path is made first.
        /// </summary>
        private static void Write(DirectoryInfo dir, string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir.FullName, path)));
            File.WriteAllText(Path.Combine(dir.FullName, path), text);
        }

        /// <summary>
        /// A missing file reads as null, so tests can check that a file is absent with Assert.Null.
        /// </summary>
        private static string Read(DirectoryInfo dir, string path) =>
            File.Exists(Path.Combine(dir.FullName, path)) ? File.ReadAllText(Path.Combine(dir.FullName, path)) : null;

        /// <summary>
        /// Each down-sync uses the store's temp folder and ignores App_Data on both sides. With
        /// mirror true, local files missing from the store are deleted; with false they are kept.
        /// </summary>
        private DownSyncSettings Sync(IStoreAccess access, DirectoryInfo dir, bool mirror) => new DownSyncSettings
        {
            StoreAccess = access, SyncToDirectory = dir, TempDirectory = _t.DirectoryManager.TempDirectory,
            DownSyncModeisMirror = mirror, NoSyncRules = new[] { new NoSyncDamperRule("App_Data") },
        };

        [Fact]
        public void DownSync_mirrors_new_changed_nested_and_deleted_files_but_not_damped_ones()
        {
            var access = _store.WebsiteStoreProvider(_t.ContainerName);
            // A fresh GUID in the content makes each run's blobs differ from anything left on
            // disk.
            var v = Guid.NewGuid().ToString();
            Put(access, "index.html", "new index " + v);
            Put(access, "a\\b\\c.txt", "c " + v);
            Put(access, "App_Data\\remote.txt", "damped");
            // Local side: index.html holds other content (an update), old/old.txt has no blob (a
            // delete), and App_Data/local.txt falls under the ignore rule.
            var dir = _t.Folder("site");
            Write(dir, "index.html", "old");
            Write(dir, "old/old.txt", "local only");
            Write(dir, "App_Data/local.txt", "kept");

            var updater = new Updater();
            var info = DownSyncController.StartDownSyncAsync(Sync(access, dir, true), updater).Result;

            // The nested blob counts as the only insert; the App_Data blob is not planned at all.
            Assert.Equal(new[] { "a\\b\\c.txt" }, info.FileInserts.Select(f => f.Path));
            Assert.Equal(new[] { "index.html" }, info.FileUpdates.Select(f => f.Path));
            Assert.Equal(new[] { "old\\old.txt" }, info.FileDeletes);
            // Started, Ended, Downloaded, Deleted: two downloads (the insert plus the update) and
            // one delete, each reported once.
            Assert.Equal(new[] { 1, 1, 2, 1 }, new[] { updater.Started, updater.Ended, updater.Downloaded, updater.Deleted });
            Assert.Equal("new index " + v, Read(dir, "index.html"));
            Assert.Equal("c " + v, Read(dir, "a/b/c.txt"));
            Assert.Null(Read(dir, "old/old.txt"));
            Assert.Null(Read(dir, "App_Data/remote.txt"));
            Assert.Equal("kept", Read(dir, "App_Data/local.txt"));
            // The downloaded file takes the blob's last-modified time as its write time.
            Assert.Equal(access.GetFileProfile("a\\b\\c.txt").LastModifiedUtc.Value.UtcDateTime, File.GetLastWriteTimeUtc(Path.Combine(dir.FullName, "a/b/c.txt")));

            // A second pass finds nothing to do.
            info = DownSyncController.StartDownSyncAsync(Sync(access, dir, true), new Updater()).Result;
            // The second pass finds nothing because the first left matching files and timestamps.
            Assert.Empty(info.FileInserts.Concat(info.FileUpdates).Select(f => f.Path).Concat(info.FileDeletes));
        }

        [Fact]
        public void DownSync_in_copy_mode_keeps_local_files()
        {
            var access = _store.WebsiteStoreProvider(_t.ContainerName);
            var v = Guid.NewGuid().ToString();
            Put(access, "a.txt", v);
            var dir = _t.Folder("site");
            Write(dir, "keep.txt", "local");

            var ended = new TaskCompletionSource<DownSyncInfo>();
            // The second callback gets the finished DownSyncInfo and completes the
            // TaskCompletionSource the test waits on.
            DownSyncController.StartDownSync(Sync(access, dir, false), i => { }, i => ended.SetResult(i));

            // The 20-second limit turns a missing end callback into a failure instead of a hang.
            Assert.True(ended.Task.Wait(TimeSpan.FromSeconds(20)));
            Assert.Empty(ended.Task.Result.FileDeletes);
            Assert.Equal(v, Read(dir, "a.txt"));
            Assert.Equal("local", Read(dir, "keep.txt"));
        }

        [Fact]
        public void DownSync_reports_failing_downloads_and_syncs_the_rest()
        {
            var access = _store.WebsiteStoreProvider(_t.ContainerName);
            var v = Guid.NewGuid().ToString();
            Put(access, "gone.txt", "gone " + v);
            Put(access, "sub\\stays.txt", "stays " + v);
            // The target folder is not created beforehand, so the down-sync has to make it.
            var dir = _t.Folder("not-yet");
            // The store takes a name too long for the local disk.
            var tooLong = new string('x', 300) + ".txt";
            Put(access, tooLong, "too long " + v);
            // The log is captured so the test can check that the failed download was traced.
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            // The blob is removed after the plan is made, so its download fails.
            var updater = new Updater { OnStarted = () => access.DeleteFile("gone.txt") };

            // Trace.Listeners is process-wide, so the listener is attached only for the duration
            // of this one sync.
            Trace.Listeners.Add(listener);
            var info = DownSyncController.StartDownSyncAsync(Sync(access, dir, true), updater).Result;
            Trace.Listeners.Remove(listener);

            Assert.Equal("stays " + v, Read(dir, "sub/stays.txt"));
            Assert.Null(Read(dir, "gone.txt"));
            // Of the three planned downloads only sub\stays.txt succeeds; the other two appear in
            // FailedDownloads instead of stopping the sync.
            Assert.Equal(1, updater.Downloaded);
            Assert.Contains("DownloadFile 'gone.txt'", log.ToString());
            Assert.Equal(new[] { "gone.txt", tooLong }, info.FailedDownloads.OrderBy(p => p));
        }

        [Fact]
        public void DownSync_fetches_again_once_the_cache_folder_is_made_anew()
        {
            var access = _store.WebsiteStoreProvider(_t.ContainerName);
            var v = Guid.NewGuid().ToString();
            Put(access, "c.txt", v);
            DownSyncController.StartDownSyncAsync(Sync(access, _t.Folder("one"), true), new Updater()).Wait();

            // The temp folder is wiped and the static cache is cleared, so the second sync, into a
            // new folder, starts with no cached state and must download c.txt again.
            _t.DirectoryManager.TempDirectory.Delete(true);
            _t.DirectoryManager.TempDirectory.Create();
            DownSyncCache.ClearSynchronizationInfo();
            DownSyncController.StartDownSyncAsync(Sync(access, _t.Folder("two"), true), new Updater()).Wait();
            Assert.Equal(v, Read(_t.Folder("two"), "c.txt"));
        }

        [Fact]
        public void CopyTo_copies_a_container_to_another_and_to_disk()
        {
            var source = (AzureBlobStoreAccess)_store.GetStoreAccess(_t.ContainerName);
            // The target is a different, freshly named container.
            var target = (AzureBlobStoreAccess)_store.GetStoreAccess(TestStorage.UniqueName("copy"));
            Put(source, "a.txt", "a");
            Put(source, "d\\b.txt", "b");
            Put(target, "a.txt", "old a");
            Put(target, "only-target.txt", "x");

            // A plain copy overwrites a.txt and adds d\b.txt but does not remove target files the
            // source lacks.
            source.CopyToAsync(target).Wait();
            Assert.Equal("a", Get(target, "a.txt"));
            Assert.Equal("b", Get(target, "d\\b.txt"));
            Assert.True(target.HasFile("only-target.txt"));

            // A changed file is fetched as the source has it.
            Put(source, "a.txt", "a2");
            // The differences are computed on the target against the source; the single update
            // carries the source's MD5.
            var differences = target.FindDifferencesAsync(source).Result;
            Assert.Equal(source.GetFileProfile("a.txt").ContentMD5, differences.FileUpdates.Single().ContentMD5);
            // Copying with this differences set also deletes only-target.txt, so the set includes
            // deletes as well as updates.
            source.CopyToAsync(target, differences).Wait();
            Assert.False(target.HasFile("only-target.txt"));
            Assert.Equal("a2", Get(target, "a.txt"));

            var dir = _t.Folder("copy");
            var disk = new FileSystemAccess(dir);
            source.CopyToAsync(disk).Wait();
            Assert.Equal("b", Read(dir, "d/b.txt"));

            Write(dir, "e/only-disk.txt", "x");
            Write(dir, "a.txt", "changed");
            // With true as the third argument, the disk ends up matching the source: the disk-only
            // file is removed and the edited a.txt is overwritten.
            source.CopyToAsync(disk, null, true).Wait();
            Assert.Null(Read(dir, "e/only-disk.txt"));
            Assert.Equal("a2", Read(dir, "a.txt"));
        }

        [Fact]
        public void Blob_operations_of_the_website_code()
        {
            var access = (AzureBlobStoreAccess)_store.WebsiteStoreProvider(_t.ContainerName);
            // UploadFile takes a stream factory rather than a stream.
            access.UploadFile("f\\one.txt", () => new MemoryStream(Encoding.UTF8.GetBytes("one")));
            Assert.True(access.HasFile("f\\one.txt"));

            access.RenameFile("f\\one.txt", "f\\two.txt");
            Assert.False(access.HasFile("f\\one.txt"));
            Assert.Equal("one", Get(access, "f\\two.txt"));

            Put(access, "dir\\x.txt", "x");
            Put(access, "dir\\sub\\y.txt", "y");
            Put(access, "dirx\\z.txt", "z");
            // Only the "dir" folder moves; "dirx" shares the prefix but must stay, as the next
            // assertion checks.
            access.RenameDirectory("dir", "moved");
            Assert.Equal(new[] { "dirx\\z.txt", "f\\two.txt", "moved\\sub\\y.txt", "moved\\x.txt" }, access.GetAllFileProfiles().Select(p => p.Path).OrderBy(p => p, StringComparer.Ordinal));
            Assert.Equal("y", Get(access, "moved\\sub\\y.txt"));
            access.DeleteDirectory("moved");
            // Deleting a folder that no longer has files must not throw.
            access.DeleteDirectory("dir");
            Assert.Equal(new[] { "dirx\\z.txt", "f\\two.txt" }, access.GetAllFileProfiles().Select(p => p.Path).OrderBy(p => p, StringComparer.Ordinal));
            // Sub-accesses list paths relative to their own folder, so z.txt appears without its
            // "dirx" prefix.
            Assert.Contains("z.txt", access.GetSubBlobAccesses().SelectMany(a => a.GetAllFileProfiles()).Select(p => p.Path));

            // A blob put together from blocks has no MD5; it is uploaded again, through the
            // system's temp folder when the store has none.
            var bare = new AzureBlobStoreAccess(_store, TestStorage.UniqueName("bare"), null);
            // The blob is built by staging one block and committing the list, which leaves it with
            // no stored MD5.
            var blocks = bare.GetBlobReference("b.txt");
            blocks.PutBlock("AAAA", new MemoryStream(Encoding.UTF8.GetBytes("b")), null);
            blocks.PutBlockList(new[] { "AAAA" });
            Assert.NotNull(bare.GetAllFileProfiles().Single().ContentMD5);

            // Touch with false sets the cache header shown below and keeps the content.
            access.Touch("f\\two.txt", false).Wait();
            var blob = access.GetBlobReference("f\\two.txt");
            blob.FetchAttributes();
            Assert.Equal("public, max-age=0", blob.Properties.CacheControl);
            Assert.Equal("one", Get(access, "f\\two.txt"));
            // Touch with true leaves the blob empty.
            access.Touch("f\\two.txt", true).Wait();
            Assert.Equal(0, access.GetFileProfile("f\\two.txt").Length);

            // Only files below the store's own folder are cleaned out.
            var config = (AzureBlobStoreAccess)_store.WebsiteConfigurationStoreProvider(_t.ContainerName);
            Put(config, "UpdateLock.txt", "");
            // A one-hour age keeps the fresh file. A zero age removes every file under this
            // access's folder, but not the config access's UpdateLock.txt.
            access.DeleteFilesOlderThan(TimeSpan.FromHours(1)).Wait();
            Assert.True(access.HasFile("f\\two.txt"));
            access.DeleteFilesOlderThan(TimeSpan.Zero).Wait();
            Assert.False(access.HasFile("f\\two.txt"));
            Assert.True(config.HasFile("UpdateLock.txt"));

            // The first lease succeeds; a second try while it is held fails.
            Assert.True(config.TryAcquireLease("UpdateLock.txt", TimeSpan.FromSeconds(15), out var leaseId));
            Assert.False(config.TryAcquireLease("UpdateLock.txt", TimeSpan.FromSeconds(15), out leaseId));
            // Without the lease, uploads fail and say so.
            Assert.ThrowsAny<Exception>(() => config.UploadFile("UpdateLock.txt", () => new MemoryStream()));
            Assert.ThrowsAny<Exception>(() => config.UploadFileAsync("UpdateLock.txt", () => new MemoryStream()).Wait());
            // The same rule holds for a lease taken on the bare container's block-built blob.
            Assert.True(bare.TryAcquireLease("b.txt", TimeSpan.FromSeconds(15), out leaseId));
            Assert.ThrowsAny<Exception>(() => bare.UploadFile("b.txt", () => new MemoryStream()));

            // Holding the container lock makes a further LockContainerAsync fail.
            using (var locked = new AzureBlobStoreAccessLock(access))
            {
                Assert.True(locked.HasLease);
                Assert.ThrowsAny<Exception>(() => access.LockContainerAsync().Wait());
            }
            // After the first lock's using block ends, GetLock obtains a lease again.
            using (var again = AzureBlobStoreAccessLock.GetLock(access).Result)
            {
                Assert.True(again.HasLease);
            }
        }

        /// <summary>
        /// Azure queue names must be 3 to 63 characters long, so these lengths fall below the
        /// service minimum. The queue is still expected to report the given name and to return the
        /// message.
        /// </summary>
        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void Queue_with_a_short_name_takes_messages(int length)
        {
            var name = Guid.NewGuid().ToString("N").Substring(0, length);
            var queue = _store.GetStorageQueue(name);
            var text = Guid.NewGuid().ToString();

            queue.AddMessage(text);

            Assert.Equal(name, queue.Name);
            Assert.Contains(text, queue.GetMessages().Select(m => m.AsString));
        }

        /// <summary>
        /// Runs the same row cycle for a type named by attribute and a type named by class, then
        /// checks that both tables exist.
        /// </summary>
        [Fact]
        public void Tables_are_named_by_attribute_or_class_and_keep_rows()
        {
            Rows<NamedRow>();
            Rows<PlainRowEntity>();
            var tables = _store.CreateCloudTableClient();
            Assert.True(tables.GetTableReference("StorageTestRows").Exists());
            Assert.True(tables.GetTableReference("PlainRow").Exists());
        }

        /// <summary>
        /// Inserts, reads, merges, replaces and deletes one row. The key object carries only the
        /// partition and row keys used for lookups.
        /// </summary>
        private void Rows<T>() where T : TextRow, new()
        {
            var repository = _store.CreateTableStorageRepository<T>();
            var key = new T { PartitionKey = "p", RowKey = Guid.NewGuid().ToString("N") };
            repository.InsertOrReplaceAsync(new T { PartitionKey = key.PartitionKey, RowKey = key.RowKey, Text = "inserted" }).Wait();
            var stored = repository.GetAsync(key).Result;
            Assert.Equal("inserted", stored.Text);

            stored.Text = "merged";
            repository.MergeAsync(stored).Wait();
            stored = repository.GetAsync(key).Result;
            Assert.Equal("merged", stored.Text);
            stored.Text = "replaced";
            repository.ReplaceAsync(stored).Wait();
            stored = repository.GetAsync(key).Result;
            Assert.Equal("replaced", stored.Text);

            repository.DeleteAsync(stored).Wait();
            // Reading a deleted row gives null rather than an exception.
            Assert.Null(repository.GetAsync(key).Result);
        }

        /// <summary>
        /// Each entry holds its own name as text, so a read-back shows which entry landed at which
        /// path.
        /// </summary>
        private static byte[] Zip(params string[] names)
        {
            var bytes = new MemoryStream();
            // leaveOpen keeps the stream usable, and ToArray runs only after the archive is
            // disposed, once its central directory has been written.
            using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create, true))
            {
                foreach (var name in names)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(name);
                }
            }
            return bytes.ToArray();
        }

        [Fact]
        public void UnZipToStore_drops_a_single_top_folder_only()
        {
            // All three accesses share the test container but use separate folders, so their file
            // lists stay apart.
            var withTop = _store.GetStoreAccess(_t.ContainerName, "top");
            var withoutTop = _store.GetStoreAccess(_t.ContainerName, "flat");

            // All entries sit under "pkg/", so that folder is dropped. The flat zip keeps its
            // paths, and the mixed zip, with a top-level readme, keeps "pkg".
            new ZipArchive(new MemoryStream(Zip("pkg/index.html", "pkg/css/a.css"))).UnZipToStoreAsync(withTop).Wait();
            new ZipArchive(new MemoryStream(Zip("index.html", "css/a.css", "js/b.js"))).UnZipToStoreAsync(withoutTop).Wait();
            var mixed = _store.GetStoreAccess(_t.ContainerName, "mixed");
            new ZipArchive(new MemoryStream(Zip("pkg/index.html", "readme.txt"))).UnZipToStoreAsync(mixed).Wait();

            Assert.Equal(new[] { "css\\a.css", "index.html" }, withTop.GetAllFileProfiles().Select(p => p.Path).OrderBy(p => p));
            Assert.Equal("pkg/css/a.css", Get(withTop, "css\\a.css"));
            Assert.Equal(new[] { "css\\a.css", "index.html", "js\\b.js" }, withoutTop.GetAllFileProfiles().Select(p => p.Path).OrderBy(p => p));
            Assert.Equal(new[] { "pkg\\index.html", "readme.txt" }, mixed.GetAllFileProfiles().Select(p => p.Path).OrderBy(p => p));
        }

        [Fact]
        public void Zips_extract_to_disk_from_a_file_and_from_http()
        {
            var bytes = Zip("index.html", "css/a.css", "../outside.txt");
            var zipFile = Path.Combine(_t.Root.FullName, "p.zip");
            File.WriteAllBytes(zipFile, bytes);
            var dir = _t.Folder("parallel");
            // A longer file already there is replaced whole.
            Write(dir, "index.html", "an older and longer index.html");
            using (var zip = new ParallelZipArchive(zipFile))
            {
                zip.ExtractToDictionary(dir.FullName);
            }
            Assert.Equal("css/a.css", Read(dir, "css/a.css"));
            Assert.Equal("index.html", Read(dir, "index.html"));
            Assert.False(File.Exists(Path.Combine(_t.Root.FullName, "outside.txt")));

            var fromStream = _t.Folder("stream");
            var blocked = _t.Folder("blocked");
            // A folder named index.html makes that entry impossible to write as a file.
            Directory.CreateDirectory(Path.Combine(blocked.FullName, "index.html"));
            using (var zip = new ParallelZipArchive(new MemoryStream(bytes)))
            {
                zip.ExtractToDictionary(fromStream.FullName);
                // An entry that can't be written fails the extraction, once the others are done.
                Assert.Throws<AggregateException>(() => Task.Run(() => zip.ExtractToDictionary(blocked.FullName)).Wait(TimeSpan.FromSeconds(20)));
            }
            Assert.Equal("index.html", Read(fromStream, "index.html"));
            // The css entry is still written despite the failure.
            Assert.Equal("css/a.css", Read(blocked, "css/a.css"));

            // The zip served over HTTP has no escaping entry.
            bytes = Zip("index.html", "css/a.css");
            // Binding to port 0 makes the OS choose a free port; the listener is stopped so
            // HttpListener can take that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            using (var http = new HttpListener())
            {
                http.Prefixes.Add($"http://127.0.0.1:{port}/");
                http.Start();
                // Answers exactly one request with the zip bytes, whatever path is asked for.
                http.GetContextAsync().ContinueWith(t =>
                {
                    t.Result.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    t.Result.Response.Close();
                });
                dir = _t.Folder("http");
                // The download and extraction must finish within 20 seconds.
                Assert.True(new Uri($"http://127.0.0.1:{port}/p.zip").ExtractToDirectoryAsync(dir).Wait(TimeSpan.FromSeconds(20)));
            }
            Assert.Equal("css/a.css", Read(dir, "css/a.css"));
        }
    }
}
