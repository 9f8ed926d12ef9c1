/*
 * Tests up-sync, which watches a local folder and pushes its changes to a store access, together
 * with the damper rules and rename tracking it uses. UpSyncController is driven through static
 * members (Activate, Deactivate, DeactivateAll, GetQueueLengths), so each activation is torn down
 * in a finally block. Up-sync runs in the background, so tests poll the store with WaitForStore
 * until its sorted path list matches. The last two tests use RenameManager, UpSyncDamperManager
 * and DefaultSyncDamperRulesProvider directly, with no watcher running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Composite.WindowsAzure.Store;
using Composite.WindowsAzure.Store.UpSync;
using Composite.WindowsAzure.Store.UpSync.Internals;
using Composite.WindowsAzure.Store.UpSync.Internals.Manipulations;
using Composite.WindowsAzure.WebRole.Store;
using Xunit;

namespace Composite.WindowsAzure.Tests
{
    public class UpSyncTests
    {
        /// <summary>
        /// A short interval passed to Activate so that queued changes go out quickly.
        /// </summary>
        private static readonly TimeSpan Fast = TimeSpan.FromMilliseconds(200);
        // The integrity check stays out of the way, so only the watcher and the start diff act.
        private static readonly TimeSpan Never = TimeSpan.FromHours(1);

        [Fact]
        public async Task LocalEditsAndChangesWhileStoppedReachTheStore()
        {
            // A new TestStorage and a uniquely named container keep this test apart from the
            // others.
            var storage = new TestStorage();
            var access = storage.CreateStore().WebsiteStoreProvider(TestStorage.UniqueName("site"));
            var folder = storage.Folder("site");
            // Before start: kept.txt is in both, changed.txt differs, gone.txt is only in the store.
            foreach (var file in new[] { "kept.txt", "edit.txt", "ren.txt", "dir1/a.txt", "dir1/sub/b.txt", "dead/c.txt" })
            {
                Write(folder, file, "1");
            }
            Write(folder, "changed.txt", "new while stopped");
            Upload(access, "kept.txt", "1");
            Upload(access, "changed.txt", "old");
            Upload(access, "gone.txt", "gone");

            var upsynced = 0;
            var emptied = 0;
            // No damper rules are passed (null).
            var instance = UpSyncController.Activate(folder, access, null, Fast, Never);
            try
            {
                instance.FileUpsynced += (s, e) => Interlocked.Increment(ref upsynced);
                instance.QueueEmpty += (s, e) => Interlocked.Increment(ref emptied);
                // The start diff uploads the local-only files and changed.txt and deletes
                // gone.txt, which exists only in the store.
                WaitForStore(access, "changed.txt", "dead\\c.txt", "dir1\\a.txt", "dir1\\sub\\b.txt", "edit.txt", "kept.txt", "ren.txt");
                Assert.Equal("new while stopped", await access.GetFileContentAsync("changed.txt"));

                Write(folder, "new.txt", "new");
                Write(folder, "edit.txt", "2");
                File.Delete(Path.Combine(folder.FullName, "kept.txt"));
                // Mono's File.Move is seen as a delete and a create.
                File.Move(Path.Combine(folder.FullName, "ren.txt"), Path.Combine(folder.FullName, "ren2.txt"));
                Directory.Move(Path.Combine(folder.FullName, "dir1"), Path.Combine(folder.FullName, "dir2"));
                Directory.Delete(Path.Combine(folder.FullName, "dead"), true);
                // Mono handles each watcher event on its own task, so the delete can come last.
                var recreated = Enumerable.Range(0, 30).Select(i => "re" + i).ToArray();
                // Each name is written, deleted and written again; only its presence at the end is
                // checked.
                foreach (var file in recreated)
                {
                    Write(folder, file, "a");
                    File.Delete(Path.Combine(folder.FullName, file));
                    Write(folder, file, "b");
                }

                // The expected final state: kept.txt deleted, ren.txt as ren2.txt, dir1 moved to
                // dir2, dead gone, and all 30 recreated files present.
                WaitForStore(access, recreated.Concat(new[] { "changed.txt", "dir2\\a.txt", "dir2\\sub\\b.txt", "edit.txt", "new.txt", "ren2.txt" }).ToArray());
                Assert.Equal("2", await access.GetFileContentAsync("edit.txt"));
                WaitFor(() => upsynced > 0 && emptied > 0);
                // Queue lengths are keyed by a string that contains the store URI.
                Assert.Contains(UpSyncController.GetQueueLengths().Keys, k => k.Contains(access.StoreUri.ToString()));
            }
            finally
            {
                UpSyncController.DeactivateAll();
            }
            // DeactivateAll leaves no queues behind.
            Assert.Empty(UpSyncController.GetQueueLengths());
        }

        [Fact]
        public async Task DamperRulesDropHoldAndFlushOnStop()
        {
            var storage = new TestStorage();
            var access = storage.CreateStore().WebsiteStoreProvider(TestStorage.UniqueName("site"));
            var folder = storage.Folder("site");
            folder.Create();
            var rules = new SyncDamperRule[]
            {
                new NoSyncDamperRule("*.tmp"),
                new SlidingWindowSyncDamperRule("hot", TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(1)),
                new SlidingWindowSyncDamperRule("held\\*", TimeSpan.FromHours(1), TimeSpan.FromHours(1))
            };
            var hotUploads = 0;
            // *.tmp never syncs, "hot" is held for a short window, and held\* is held for an hour.
            var instance = UpSyncController.Activate(folder, access, rules, Fast, Never);
            try
            {
                instance.FileUpsynced += (s, e) => Interlocked.Add(ref hotUploads, e.Manipulations.Count(m => m.Path == "hot\\h.txt"));
                Write(folder, "sub/a.tmp", "never");
                Write(folder, "held/x.txt", "held");
                // Writes 100 ms apart stay within both spans of the hot rule, so the five writes
                // go out as one upload of the last value, "4".
                for (var i = 0; i < 5; i++)
                {
                    Write(folder, "hot/h.txt", i.ToString());
                    Thread.Sleep(100);
                }

                WaitForStore(access, "hot\\h.txt");
                Assert.Equal("4", await access.GetFileContentAsync("hot\\h.txt"));
                Assert.Equal(1, hotUploads);
            }
            finally
            {
                // Deactivating flushes held uploads, so held\x.txt reaches the store despite its
                // one-hour rule; a.tmp never does.
                UpSyncController.Deactivate(folder);
            }
            Assert.Equal("held\\x.txt|hot\\h.txt", StorePaths(access));
        }

        [Fact]
        public void RenamesBackAndFlushedHoldsLeaveOneManipulationPerPath()
        {
            // A file renamed and renamed back is found at its first name again.
            var renames = new RenameManager();
            renames.RegisterRenaming("a", "b", false, null);
            renames.RegisterRenaming("b", "a", false, null);
            // Run on a task with a 5-second limit, so a rename loop that never ends fails the test
            // instead of hanging it.
            var resolve = Task.Run(() => renames.ApplySourcePathRenames("a"));
            Assert.True(resolve.Wait(TimeSpan.FromSeconds(5)));
            Assert.Equal("a", resolve.Result);

            // On a flush, a held upload gives way to a newer delete of the same path.
            var damper = new UpSyncDamperManager(new[] { new SlidingWindowSyncDamperRule("*.txt", Never, Never) });
            var held = new List<IStoreManipulation> { new StoreFileUpload("x.txt", "x.txt") };
            // Without a flush, the held upload is taken out of the list.
            damper.ApplyDamperRules(held, false);
            Assert.Empty(held);
            var flushed = new List<IStoreManipulation> { new StoreFileDelete("x.txt") };
            // On a flush, the held upload for x.txt gives way to the newer delete, leaving only
            // the delete.
            damper.ApplyDamperRules(flushed, true);
            Assert.IsType<StoreFileDelete>(flushed.Single());
        }

        [Fact]
        public void DefaultRulesForCompositeSitesPlusTheSitesOwnByMode()
        {
            var access = new TestStorage().CreateStore().WebsiteStoreProvider(TestStorage.UniqueName("site"));
            var provider = new DefaultSyncDamperRulesProvider();
            // A site named "other" with no rules file in the store gets no rules.
            Assert.Empty(provider.GetUpsyncSyncDamperRules("other", access));
            Upload(access, "App_Data\\CWAW\\DamperRules.xml", @"<DamperRules>
  <NoSyncDamperRule filePattern='up\*' mode='up'/>
  <NoSyncDamperRule filePattern='down\*' mode='down'/>
  <NoSyncDamperRule filePattern='both\*' mode='both'/>
  <NoSyncDamperRule filePattern='any\*'/>
  <SlidingWindowSyncDamperRule filePattern='bad\*' maxAgeBeforeUpdate='soon'/>
  <NoSyncDamperRule/>
</DamperRules>");
            // The rule without a pattern is kept and matches nothing.
            Func<IEnumerable<SyncDamperRule>, string> matched = rules =>
                string.Join("|", new[] { "up\\a", "down\\a", "both\\a", "any\\a", "bad\\a" }.Where(p => rules.Any(r => r.IsMatch(p))));
            // Rules with mode up or both, or with no mode, apply to up-sync. The bad\* rule, whose
            // 'soon' is not a valid time span, matches neither way.
            Assert.Equal("up\\a|both\\a|any\\a", matched(provider.GetUpsyncSyncDamperRules("other", access)));
            Assert.Equal("down\\a|both\\a|any\\a", matched(provider.GetDownSyncIgnoreRules("other", access)));
            // Four up-sync rules: up, both, any and the pattern-less rule.
            Assert.Equal(4, provider.GetUpsyncSyncDamperRules("other", access).Count());
            // The composite site gets 13 default ignore rules plus the four that apply to
            // down-sync.
            Assert.Equal(13 + 4, provider.GetDownSyncIgnoreRules("Composite-C1", access).Count());

            // Up-sync takes the first matching rule.
            var up = provider.GetUpsyncSyncDamperRules("composite-c1", access).ToList();
            Func<string, SyncDamperRule> first = path => up.FirstOrDefault(r => r.IsMatch(path));
            Assert.IsType<NoSyncDamperRule>(first("App_Data\\Composite\\Configuration\\C1ConsoleAccess.xml"));
            Assert.IsType<NoSyncDamperRule>(first("Frontend\\Styles\\x.TMP"));
            Assert.IsType<NoSyncDamperRule>(first("App_Data\\Composite\\Cache\\a\\b.xml"));
            // Order matters: package.zip hits a no-sync rule, while install.xml further down the
            // same folder gets a 15-second window.
            Assert.IsType<NoSyncDamperRule>(first("App_Data\\Composite\\Packages\\package.zip"));
            Func<string, double> coolDown = path => ((SlidingWindowSyncDamperRule)first(path)).CoolDownPeriod.TotalSeconds;
            Assert.Equal(15, coolDown("app_data\\composite\\packages\\p\\install.xml"));
            Assert.Equal(1, coolDown("App_Data\\Composite\\PackagesList.xml"));
            Assert.Equal(1, coolDown("bin\\a.dll"));
            Assert.Equal(5, coolDown("Frontend\\style.css"));
            // A path that no rule covers gives null.
            Assert.Null(first("LICENSE"));
        }

        internal static void Write(DirectoryInfo folder, string path, string content)
        {
            // The parent folder is created first so that nested paths can be written.
            var file = new FileInfo(Path.Combine(folder.FullName, path));
            file.Directory.Create();
            File.WriteAllText(file.FullName, content);
        }

        private static void Upload(IStoreAccess access, string path, string content)
        {
            access.UploadFile(path, () => new MemoryStream(Encoding.UTF8.GetBytes(content)));
        }

        private static string StorePaths(IStoreAccess access)
        {
            // Ordinal order joined with "|" gives one string that can be compared directly.
            return string.Join("|", access.GetAllFileProfiles().Select(f => f.Path).OrderBy(p => p, StringComparer.Ordinal));
        }

        private static void WaitForStore(IStoreAccess access, params string[] paths)
        {
            var expected = string.Join("|", paths.OrderBy(p => p, StringComparer.Ordinal));
            WaitFor(() => StorePaths(access) == expected);
            // A final assert after waiting gives a readable message showing both path lists if the
            // wait timed out.
            Assert.Equal(expected, StorePaths(access));
        }

        private static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            // Polls every 100 ms for up to 40 seconds; the closing assert turns a timeout into a
            // failure.
            while (!condition() && watch.Elapsed.TotalSeconds < 40)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }
    }
}
