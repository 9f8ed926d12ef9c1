/*
 * Keeps a lock-guarded list of pending file and directory renames, each tied to the manipulation
 * that performs it. QueueManager registers a rename when it enqueues it, and the rename
 * manipulation unregisters it on Execute. TryGetChunk purges entries older than the queue head.
 * ApplySourcePathRenames lets an upload map the local path it was queued with onto the file's path
 * after later renames.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace Composite.WindowsAzure.Store.UpSync.Internals
{
    internal class RenameManager
    {
        public RenameManager()
        {
        }


        /// <summary>
        /// Removes every rename owned by the given manipulation; interface equality here compares
        /// references.
        /// </summary>
        public void UnregisterRenaming(IStoreManipulation owner)
        {
            lock (_lock)
            {
                _renames.RemoveAll(f => f.Owner == owner);
            }
        }

        public void RegisterRenaming(string fullPath, string newFullPath, bool isDirectory, IStoreManipulation owner)
        {
            lock (_lock)
            {
                _renames.Add(new Rename(fullPath, newFullPath, isDirectory, owner));
            }
        }

        private List<Rename> _renames = new List<Rename>();
        private object _lock = new object();

        /// <summary>
        /// Removes renames registered strictly before tickCount.
        /// </summary>
        public void PurgeOlder(long tickCount)
        {
            lock (_lock)
            {
                _renames.RemoveAll(f => f.Ticks < tickCount);
            }
        }

        /// <summary>
        /// Follows matching renames one at a time, in order of registration: it takes the earliest,
        /// rewrites the path prefix, and repeats on the new path. Example: for C:\s\a\f.txt, a
        /// directory rename of C:\s\a to C:\s\b followed by a file rename of C:\s\b\f.txt to
        /// C:\s\b\g.txt gives C:\s\b\g.txt. With no match the input is returned unchanged.
        /// </summary>
        public string ApplySourcePathRenames(string sourcePath)
        {
            // Only renames not yet applied, and made no earlier than the one applied last, can move
            // the path further.
            var applied = new HashSet<Rename>();
            long appliedTicks = long.MinValue;
            while (true)
            {
                List<Rename> snapshot;

                lock (_lock)
                {
                    // Works on a copy so the lock is not held during the query, and each pass sees
                    // renames registered in the meantime.
                    snapshot = _renames.ToList();
                }

                // A directory rename matches only paths inside it; appending the separator keeps
                // C:\s\a from matching C:\s\ab\f.txt.
                var renamesFromHereOut =
                    snapshot

                        .Where(rename =>
                            (!rename.IsDirectory && rename.OldSourcePath == sourcePath)
                            ||
                            (rename.IsDirectory &&
                                sourcePath.StartsWith(rename.OldSourcePath + System.IO.Path.DirectorySeparatorChar) &&
                                sourcePath.Length > rename.OldSourcePath.Length)
                                )

                        .Where(rename => !applied.Contains(rename) && rename.Ticks >= appliedTicks)
                        .OrderBy(rename => rename.Ticks);


                var targetRename = renamesFromHereOut.FirstOrDefault();

                if (targetRename == null)
                {
                    break;
                }

                // Keeps the part after the old prefix; for a file rename that part is empty, so
                // the result is just the new path.
                string newSourcePath = targetRename.NewSourcePath + sourcePath.Substring(targetRename.OldSourcePath.Length);
                applied.Add(targetRename);
                appliedTicks = targetRename.Ticks;

                // Stops if the rename maps the path to itself; since each rename is applied at
                // most once, the loop always ends.
                if (newSourcePath == sourcePath) break;

                sourcePath = newSourcePath;
            }

            return sourcePath;
        }

        private class Rename
        {
            public Rename(string oldSourcePath, string newSourcePath, bool isDirectory, IStoreManipulation owner)
            {
                OldSourcePath = oldSourcePath;
                NewSourcePath = newSourcePath;
                // Registration time, not the owner's creation time; ordering and PurgeOlder both
                // use this value.
                Ticks = DateTime.Now.Ticks;
                IsDirectory = isDirectory;
                Owner = owner;
            }

            public string OldSourcePath { get; private set; }
            public string NewSourcePath { get; private set; }
            public bool IsDirectory { get; private set; }
            public long Ticks { get; private set; }
            public IStoreManipulation Owner { get; private set; }

            public override string ToString()
            {
                return OldSourcePath;
            }
        }
    }
}
