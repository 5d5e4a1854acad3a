// Replacement for the EmbedIO web server library (not served by any registry): written from this project's callers.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace EmbedIO.Utilities
{
    public static class NameValueCollectionExtensions
    {
        public static bool ContainsKey(this NameValueCollection collection, string name)
        {
            return collection[name] != null;
        }
    }

    /// <summary>
    /// Looks a file extension up in a table of common web types, falling back to MimeType.Default.
    /// </summary>
    public class MimeTypeProviderStack : IMimeTypeProvider
    {
        /// <summary>
        /// This stub knows only these fixed extensions and cannot take added providers, while
        /// EmbedIO's stack accepts pushed providers over a much larger built-in table.
        /// </summary>
        private static readonly Dictionary<string, string> Types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html" },
            { ".htm", "text/html" },
            { ".css", "text/css" },
            { ".js", "application/javascript" },
            { ".mjs", "application/javascript" },
            { ".json", "application/json" },
            { ".xml", "application/xml" },
            { ".txt", "text/plain" },
            { ".csv", "text/csv" },
            { ".svg", "image/svg+xml" },
            { ".png", "image/png" },
            { ".jpg", "image/jpeg" },
            { ".jpeg", "image/jpeg" },
            { ".gif", "image/gif" },
            { ".webp", "image/webp" },
            { ".ico", "image/x-icon" },
            { ".woff", "font/woff" },
            { ".woff2", "font/woff2" },
            { ".ttf", "font/ttf" },
            { ".otf", "font/otf" },
            { ".mp3", "audio/mpeg" },
            { ".wav", "audio/wav" },
            { ".ogg", "audio/ogg" },
            { ".mp4", "video/mp4" },
            { ".webm", "video/webm" },
            { ".pdf", "application/pdf" },
            { ".zip", "application/zip" },
            { ".wasm", "application/wasm" }
        };

        public string GetMimeType(string extension)
        {
            if (!string.IsNullOrEmpty(extension))
            {
                var key = extension.StartsWith(".") ? extension : "." + extension;
                if (Types.TryGetValue(key, out var type))
                {
                    return type;
                }
            }
            return MimeType.Default;
        }
    }
}
