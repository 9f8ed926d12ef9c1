using System;
using System.Threading;
using System.Threading.Tasks;

namespace Composite.WindowsAzure.Util
{
    /// <summary>
    /// An async lock: EnterAsync waits until no one else holds it, and disposing the result leaves
    /// it.
    /// </summary>
    public class AwaitableCriticalSection
    {
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        public async Task<IDisposable> EnterAsync()
        {
            await _semaphore.WaitAsync();
            return new Exit(_semaphore);
        }

        private class Exit : IDisposable
        {
            private SemaphoreSlim _semaphore;

            public Exit(SemaphoreSlim semaphore)
            {
                _semaphore = semaphore;
            }

            public void Dispose()
            {
                Interlocked.Exchange(ref _semaphore, null)?.Release();
            }
        }
    }
}
