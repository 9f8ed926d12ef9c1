/*
 * Wraps an Azure Storage queue so callers see its messages only as an id and a string body.
 * Messages are written with a 60-second lifetime and read by peeking, so reading never removes
 * them from the queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.WindowsAzure.Storage.Queue;

namespace Composite.WindowsAzure.Store
{
    public class AzureStorageQueueMessage : IStoreQueueMessage
    {
        readonly CloudQueueMessage _msg;
        public AzureStorageQueueMessage(CloudQueueMessage message)
        {
            _msg = message;
        }

        public string Id
        {
            get { return _msg.Id; }
        }
        public string AsString
        {
            get { return _msg.AsString; }
        }

    }

    public class AzureStorageQueue : IStoreQueue
    {
        readonly CloudQueue _queue;

        public string Name { get; private set; }

        public AzureStorageQueue(string name, CloudQueue queue)
        {
            _queue = queue;
            Name = name;
        }

        public IEnumerable<IStoreQueueMessage> GetMessages()
        {
            // Peeks at most 32 messages and leaves them visible to other readers. The Select is
            // lazy, so each message is wrapped only when the result is enumerated.
            return _queue.PeekMessages(32).Select(m => new AzureStorageQueueMessage(m));
        }

        public void AddMessage(string message)
        {
            // The message lives 60 seconds: readers only peek, so it is never deleted otherwise.
            _queue.AddMessage(new CloudQueueMessage(message), TimeSpan.FromSeconds(60));
        }
    }
}
