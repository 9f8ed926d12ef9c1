using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;

namespace System
{
    /// <summary>
    /// Extends the <see cref="HttpClient"/>.
    /// </summary>
    public static class HttpClientExtensions
    {
        /// <summary>
        /// Extracts the contents of the HTTP response to a folder.
        /// </summary>
        /// <param name="client">The HTTP client.</param>
        /// <param name="uri">The URI.</param>
        /// <param name="directory">The directory.</param>
        public static Task ExtractToDirectoryAsync(this HttpClient client, Uri uri, DirectoryInfo directory)
        {
            // The zip is read from the response stream inside the continuation, so a failed
            // download surfaces as an AggregateException from task.Result there.
            return client.GetStreamAsync(uri).ContinueWith(task =>
            {
                using (var profilesZip = new ZipArchive(task.Result))
                {
                    profilesZip.ExtractToDirectory(directory.FullName);
                }
            });
        }

        /// <summary>
        /// Extracts the contents of the HTTP response to a folder.
        /// </summary>
        public static Task ExtractToDirectoryAsync(this Uri uri, DirectoryInfo directory)
        {
            // A new client is created per call and disposed once the extraction has ended.
            var client = new HttpClient();

            return client.ExtractToDirectoryAsync(uri, directory).ContinueWith(t => { client.Dispose(); return t; }).Unwrap();
        }
    }
}
