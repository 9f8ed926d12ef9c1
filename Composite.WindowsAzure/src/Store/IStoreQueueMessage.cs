/*
 * A queue message exposed by its id and string body.
 */
namespace Composite.WindowsAzure.Store
{
    public interface IStoreQueueMessage
    {
        string Id { get; }

        string AsString { get; }
    }
}
