/*
 * Atomic manipulation that deletes one file in the store, at the relative path kept by the base
 * class.
 */
using System.IO;


namespace Composite.WindowsAzure.Store.UpSync.Internals.Manipulations
{
    internal class StoreFileDelete : StoreFileManipulationBase
    {
        public StoreFileDelete(string path)
            : base(path)
        { }

        public override void Execute(IStoreAccess storeAccess)
        {
            storeAccess.DeleteFile(Path);
        }
    }
}
