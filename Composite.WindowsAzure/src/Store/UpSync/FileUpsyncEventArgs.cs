using System;
using System.Collections.Generic;

namespace Composite.WindowsAzure.Store.UpSync
{
    /// <summary>
    /// The manipulations that were just written to the store.
    /// </summary>
    public class FileUpsyncEventArgs : EventArgs
    {
        public IEnumerable<IStoreManipulation> Manipulations { get; set; }

        public Uri StoreUri { get; set; }
    }

    public class QueueEmptyEventArg : EventArgs
    {
        public IStoreAccess StoreAccess { get; set; }
    }
}
