/*
 * Describes a stored file: existence, path, MD5, ETag, length and optional last-modified time.
 */
using System;

namespace Composite.WindowsAzure.Store.Plugin
{
    public interface IFileProfile
    {
        bool Exist { get; }

        string Path { get; }

        string ContentMD5 { get; }

        string ETag { get; }

        long Length { get; }

        DateTimeOffset? LastModifiedUtc { get; }
    }
}
