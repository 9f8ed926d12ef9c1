namespace Composite.WindowsAzure.Store.UpSync.Internals
{
	/// <summary>
	/// A reserved place in the queue; the manipulation is set later, from the thread that handles
	/// the event or the diff.
	/// </summary>
	internal class EventCapsule
	{
		private volatile IStoreManipulation _manipulation;

		public IStoreManipulation Manipulation { get { return _manipulation; } }

		public void SetManipulation(IStoreManipulation manipulation)
		{
			_manipulation = manipulation;
		}
	}
}
