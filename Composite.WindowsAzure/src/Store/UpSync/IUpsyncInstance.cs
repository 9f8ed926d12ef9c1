/*
 * Exposes a store URI and events for each up-synced file and an emptied queue.
 */
using System;

namespace Composite.WindowsAzure.Store.UpSync
{
    public interface IUpsyncInstance
    {
        Uri StoreUri { get; }

        event EventHandler<FileUpsyncEventArgs> FileUpsynced;

        event EventHandler<QueueEmptyEventArg> QueueEmpty;
    }
}
