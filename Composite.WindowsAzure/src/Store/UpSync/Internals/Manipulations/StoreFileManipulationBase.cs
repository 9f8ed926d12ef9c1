/*
 * Common base for file manipulations: holds the store-relative path and stamps CreatedTicks from
 * local time at construction, which QueueManager uses to age items. Defaults to Atomic.
 */
using System;


namespace Composite.WindowsAzure.Store.UpSync.Internals.Manipulations
{
    internal abstract class StoreFileManipulationBase : IStoreManipulation
    {
        /// <exclude />
        public abstract void Execute(IStoreAccess storeAccess);

        protected StoreFileManipulationBase(string sourcePath)
        {
            Path = sourcePath;
            CreatedTicks = DateTime.Now.Ticks;
        }

        public virtual string Path { get; set; }

        public virtual ManipulationComplexityType Complexity { get { return ManipulationComplexityType.Atomic; } }

        public long CreatedTicks { get; set; }
    }
}
