using System;
using System.Threading.Tasks;

namespace Composite.WindowsAzure.Util
{
    /// <summary>
    /// Runs an action again after a short pause when it throws.
    /// </summary>
    public static class Execute
    {
        /// <summary>
        /// Makes up to <paramref name="retries"/> attempts; the task faults with the last error.
        /// </summary>
        public static async Task WithRetryAsync(Action action, int retries)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception) when (attempt < retries)
                {
                    await Task.Delay(100 * attempt);
                }
            }
        }
    }
}
