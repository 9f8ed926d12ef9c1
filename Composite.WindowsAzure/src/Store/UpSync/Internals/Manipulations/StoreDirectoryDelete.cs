/*
 * Queued manipulation that deletes a store directory by its relative path; it reports Complex, so
 * UpSyncInstance runs it serially, never with atomic work.
 */
using System;


namespace Composite.WindowsAzure.Store.UpSync.Internals.Manipulations
{
	internal class StoreDirectoryDelete : IStoreManipulation
	{
		public StoreDirectoryDelete(string path)
		{
			Path = path;
			CreatedTicks = DateTime.Now.Ticks;
		}

		public void Execute(IStoreAccess storeAccess)
		{
			storeAccess.DeleteDirectory(Path);
		}

		public string Path { get; set; }

		public ManipulationComplexityType Complexity { get { return ManipulationComplexityType.Complex; } }

		public long CreatedTicks { get; set; }
	}
}
