using System.Collections.Concurrent;
using System.IO;


namespace Composite.WindowsAzure.Store.UpSync.Internals.Manipulations
{
    /// <summary>
    /// Complex even though it concerns a single file, so it keeps its order relative to uploads of
    /// the old and new path.
    /// </summary>
    internal class StoreFileRename : StoreFileManipulationBase, IRenameImpactedManipulation, IUpsyncFileDelete, IUpSyncFileDownload
    {
        public StoreFileRename(string path, string newPath) : base(path)
        {
            NewPath = newPath;
        }

        private RenameManager _renameManager;

        public override void Execute(IStoreAccess storeAccess)
        {
            // We must remove the renaming immediately. If not the very next manipulation which occurs is this same file, it will refer to a file which has been renamed, and not exist locally!
            _renameManager.UnregisterRenaming(this);

            storeAccess.RenameFile(Path, NewPath);
        }

        private string NewPath { get; set; }

        public override ManipulationComplexityType Complexity { get { return ManipulationComplexityType.Complex; } }

        public void RegisterRenameManager(RenameManager renameManager)
        {
            _renameManager = renameManager;
        }

        /// <summary>
        /// The old path is deleted and the new one downloaded.
        /// </summary>
        public string DeletePath { get { return Path; } }

        public string DownloadPath { get { return NewPath; } }
    }
}
