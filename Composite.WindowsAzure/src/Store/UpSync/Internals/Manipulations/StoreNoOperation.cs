/*
 * Manipulation that does nothing, filling a reserved queue slot; CreatedTicks stays 0, so
 * TryGetChunk never waits on its age.
 */
namespace Composite.WindowsAzure.Store.UpSync.Internals.Manipulations
{
	internal class StoreNoOperation : IStoreManipulation
	{
		public string Path { get; set; }

		public ManipulationComplexityType Complexity { get { return ManipulationComplexityType.Atomic; } }

		public long CreatedTicks { get; set; }

		public void Execute(IStoreAccess storeAccess)
		{
		}
	}
}
