using System;

namespace Composite.WindowsAzure.Store.Plugin
{
    public class FileProfile : IFileProfile
    {
        /// <summary>
        /// A file that is not there.
        /// </summary>
        public FileProfile(string path)
        {
            Path = path;
        }

        public FileProfile(string path, string contentMD5, long length, DateTimeOffset? lastModifiedUtc, string eTag)
        {
            Path = path;
            ContentMD5 = contentMD5;
            Length = length;
            LastModifiedUtc = lastModifiedUtc;
            ETag = eTag;
            Exist = true;
        }

        public bool Exist { get; }

        public string Path { get; }

        public string ContentMD5 { get; }

        public string ETag { get; }

        public long Length { get; }

        public DateTimeOffset? LastModifiedUtc { get; }
    }
}
