/*
 * Exposes temp and www directories plus a root path, all read-only.
 */
using System.IO;

namespace Composite.WindowsAzure.Configuration
{
    public interface IDirectoryManager
    {
        DirectoryInfo TempDirectory { get; }

        DirectoryInfo WwwDirectory { get; }

        string RootPath { get; }
    }
}
