using System;
using System.Diagnostics;

namespace Composite.WindowsAzure.WebRole.ServerConfiguration.Internals
{
    internal static class CommandLine
    {
        /// <summary>
        /// Runs a command found on the PATH and returns what it printed; throws when it fails.
        /// </summary>
        public static string Run(string fileName, string arguments)
        {
            // Shell execution must be off for standard output to be redirected. Standard error is
            // not captured, so the exception text holds only standard output.
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using (var process = Process.Start(startInfo))
            {
                // Output is read to the end before waiting, so a child that fills the pipe buffer
                // cannot leave both processes blocked.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(string.Format("'{0} {1}' failed with exit code {2}: {3}", fileName, arguments, process.ExitCode, output.Trim()));
                }

                return output;
            }
        }
    }
}
