using System.Security.AccessControl;

namespace Composite.WindowsAzure.Store.UpSync
{
    /// <summary>
    /// One queued change to a store, applied by calling Execute.
    /// </summary>
    public interface IStoreManipulation
    {
        string Path { get; set; }

        ManipulationComplexityType Complexity { get; }

        /// <summary>
        /// for simply keeping sequence among other manipulation
        /// </summary>
        long CreatedTicks { get; set; }

        void Execute(IStoreAccess storeAccess);
    }
}
