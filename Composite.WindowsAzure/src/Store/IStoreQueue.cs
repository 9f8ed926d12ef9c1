/*
 * A named queue that accepts string messages and yields pending ones.
 */
using System.Collections.Generic;

namespace Composite.WindowsAzure.Store
{
    public interface IStoreQueue
    {
        string Name { get; }

        IEnumerable<IStoreQueueMessage> GetMessages();

        void AddMessage(string message);
    }
}
