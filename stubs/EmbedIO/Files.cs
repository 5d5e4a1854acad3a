// Replacement for the EmbedIO web server library (not served by any registry): written from this project's callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace EmbedIO.Files
{
    public delegate Task FileRequestHandlerCallback(IHttpContext context, MappedResourceInfo info);

    public interface IFileProvider
    {
        event Action<string> ResourceChanged;

        bool IsImmutable { get; }

        void Start(CancellationToken cancellationToken);

        /// <summary>
        /// Null when nothing is found at the URL path.
        /// </summary>
        MappedResourceInfo MapUrlPath(string urlPath, IMimeTypeProvider mimeTypeProvider);

        Stream OpenFile(string path);

        IEnumerable<MappedResourceInfo> GetDirectoryEntries(string path, IMimeTypeProvider mimeTypeProvider);
    }

    public class MappedResourceInfo
    {
        private MappedResourceInfo()
        {
        }

        public bool IsDirectory { get; private set; }

        public string Path { get; private set; }

        public string Name { get; private set; }

        public DateTime LastModifiedUtc { get; private set; }

        public long Length { get; private set; }

        public string ContentType { get; private set; }

        public static MappedResourceInfo ForFile(string path, string name, DateTime lastModifiedUtc, long length, string contentType)
        {
            return new MappedResourceInfo
            {
                Path = path,
                Name = name,
                LastModifiedUtc = lastModifiedUtc,
                Length = length,
                ContentType = contentType
            };
        }
    }

    public static class FileRequestHandler
    {
        /// <summary>
        /// What a file handler does when a resource is not found; by default it throws a 404.
        /// </summary>
        public static FileRequestHandlerCallback ThrowNotFound { get; set; } = (context, info) => throw HttpException.NotFound();
    }
}
