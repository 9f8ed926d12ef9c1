using System;
using Composite.WindowsAzure.Store.Plugin;

namespace Composite.WindowsAzure.Store.DownSync
{
    /// <summary>
    /// Describes the file to download
    /// </summary>
    public class FileDownloadInfo
    {
        public FileDownloadInfo(String path, String contentMD5, Int64 length, DateTimeOffset lastModifiedUtc)
        {
            Path = path;
            ContentMD5 = contentMD5;
            Length = length;
            LastModifiedUtc = lastModifiedUtc;
        }

        /// <summary>
        /// Gets or sets the relative file path of the file.
        /// </summary>
        public String Path { get; set; }

        /// <summary>
        /// Gets or sets the base-64 encoded md5 hash of the file.
        /// </summary>
        public String ContentMD5 { get; set; }

        /// <summary>
        /// Gets or sets the time the file was last modified (UTC).
        /// </summary>
        public DateTimeOffset LastModifiedUtc { get; set; }

        /// <summary>
        /// Get-only, so unlike the other properties the length is fixed at construction.
        /// </summary>
        public long Length { get; }

        internal static FileDownloadInfo FromProfile(IFileProfile fileProfile)
        {
            // LastModifiedUtc.Value throws when the profile has no modification time.
            return new FileDownloadInfo(fileProfile.Path, fileProfile.ContentMD5, fileProfile.Length, fileProfile.LastModifiedUtc.Value);
        }
    }
}
