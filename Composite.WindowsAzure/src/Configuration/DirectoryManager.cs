/*
 * Hands out the role's root, temp and website directories, creating the temp and website
 * directories whenever they are read. The temp directory is always a temp subfolder of the root
 * path.
 */
using System.IO;
using Composite.WindowsAzure.Util;

namespace Composite.WindowsAzure.Configuration
{
    public class DirectoryManager : IDirectoryManager
    {
        private readonly DirectoryInfo _localResource;
        private readonly DirectoryInfo _tempDirectory;
        private DirectoryInfo _wwwDirectory;

        public DirectoryManager(string rootPath, string websitesPath)
        {
            _localResource = new DirectoryInfo(rootPath);
            _wwwDirectory = websitesPath == null ? null : new DirectoryInfo(websitesPath);
            _tempDirectory = new DirectoryInfo(Path.Combine(_localResource.FullName, "temp"));
        }

        public string RootPath
        {
            get { return _localResource.FullName; }
        }

        public DirectoryInfo TempDirectory
        {
            get
            {
                Validate(_tempDirectory);
                return _tempDirectory;
            }
        }

        public DirectoryInfo WwwDirectory
        {
            get
            {
                if (_wwwDirectory == null) _wwwDirectory = new DirectoryInfo(Path.Combine("c:\\","www"));
                Validate(_wwwDirectory);
                return _wwwDirectory;
            }
        }

        private void Validate(DirectoryInfo dir)
        {
            // Runs the exists-or-create step through Execute.WithRetryAsync and blocks on Wait, so
            // the getter returns only after the step ends and any failure surfaces from the
            // getter.
            Execute.WithRetryAsync(() =>
                {
                    if (!dir.Exists)
                        dir.Create();
                }, 5).Wait();
        }
    }
}
