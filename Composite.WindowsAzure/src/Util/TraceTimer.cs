/*
 * Times the span from construction to Dispose and, once Dispose finds the elapsed time at or above
 * Threshold, writes the message with that time to System.Diagnostics.Trace at the chosen
 * TraceLevel, so it is meant to wrap a block in a using statement.
 */
using System;
using System.Diagnostics;

namespace Composite.WindowsAzure.Util
{
    /// <summary>
    /// Traces the message with the elapsed time on dispose, when that time reaches Threshold
    /// milliseconds.
    /// </summary>
    public class TraceTimer : IDisposable
    {
        private readonly string _message;

        public TraceTimer(string message)
        {
            _message = message;
            // The local clock is read at both ends, so a clock change during the block shifts the
            // measured time.
            Start = DateTime.Now;
            TraceLevel = TraceLevel.Verbose;
        }

        public DateTime Start { get; }

        /// <summary>
        /// The default of 0 makes every dispose trace unless the clock went back.
        /// </summary>
        public int Threshold { get; set; }

        public TraceLevel TraceLevel { get; set; }

        public void Dispose()
        {
            var elapsed = (DateTime.Now - Start).TotalMilliseconds;
            // With Threshold 500, 499.6 ms returns here, while 500 ms is traced.
            if (elapsed < Threshold) return;

            // The {1:0} format rounds to whole milliseconds, so 1234.7 ms prints as "(1235 ms)".
            var text = string.Format("{0} ({1:0} ms)", _message, elapsed);
            // TraceLevel.Off matches no case, so nothing is written.
            switch (TraceLevel)
            {
                case TraceLevel.Error:
                    Trace.TraceError(text);
                    break;
                case TraceLevel.Warning:
                    Trace.TraceWarning(text);
                    break;
                case TraceLevel.Info:
                    Trace.TraceInformation(text);
                    break;
                case TraceLevel.Verbose:
                    Trace.WriteLine(text);
                    break;
            }
        }
    }
}
