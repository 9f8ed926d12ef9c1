/*
 * Queued manipulation that renames a store directory. QueueManager registers the rename with the
 * shared RenameManager and hands that manager in through RegisterRenameManager, which must happen
 * before Execute.
 */
using System;


namespace Composite.WindowsAzure.Store.UpSync.Internals.Manipulations
{
	internal class StoreDirectoryRename : IStoreManipulation, IRenameImpactedManipulation
	{
		private RenameManager _renameManager;

		public StoreDirectoryRename(string path, string newPath)
		{
			Path = path;
			NewPath = newPath;
			CreatedTicks = DateTime.Now.Ticks;
		}

		public void Execute(IStoreAccess storeAccess)
		{
			// Dropping the rename before the store call stops uploads resolved afterwards from
			// mapping their source paths through this rename.
			_renameManager.UnregisterRenaming(this);

			storeAccess.RenameDirectory(Path, NewPath);
		}

		public string Path { get; set; }

		private string NewPath { get; set; }

		public ManipulationComplexityType Complexity { get { return ManipulationComplexityType.Complex; } }

		public long CreatedTicks { get; set; }

		public void RegisterRenameManager(RenameManager renameManager)
		{
			_renameManager = renameManager;
		}
	}
}
