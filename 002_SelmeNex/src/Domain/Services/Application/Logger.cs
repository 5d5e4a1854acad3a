using System;
using System.IO;
using System.Threading;
using Rxns;

namespace SelmeNex.Domain.Services.Application
{
    /// <summary>
    /// The app's log. Every call returns the message it logged so calls can be chained. Lines go
    /// through the same output as the string log extensions, so WriteToFile captures both.
    /// </summary>
    public static class Logger
    {
        private static readonly object _fileLock = new object();
        private static string _file;

        public static string LogDebug(string message, object category = null) => Write("DEBUG", message, category);

        public static string LogInfo(string message, object category = null) => Write("INFO", message, category);

        public static string LogError(string message, Exception error = null) => Write("ERROR", error == null ? message : $"{message}: {error}", null);

        public static string LogError(string message, object category, Exception error) => Write("ERROR", error == null ? message : $"{message}: {error}", category);

        public static string LogRaw(string message, string category) => Write("RAW", message, category);

        /// <summary>
        /// A category made of the given text and the current thread's name or id.
        /// </summary>
        public static string WithThreadName(string category) =>
            $"{category}[{Thread.CurrentThread.Name ?? Thread.CurrentThread.ManagedThreadId.ToString()}]";

        /// <summary>
        /// From now on, every log line is also appended to the given file.
        /// </summary>
        public static void WriteToFile(string path)
        {
            var first = _file == null;
            _file = path;
            if (!first) return;

            var toConsole = LogExtensions.Output;
            LogExtensions.Output = (level, line) =>
            {
                toConsole?.Invoke(level, line);
                try
                {
                    lock (_fileLock)
                        File.AppendAllText(_file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {line}{Environment.NewLine}");
                }
                catch (Exception)
                {
                    // a log that cannot be written must not stop the app
                }
            };
        }

        /// <summary>
        /// Subscribes and logs any error instead of throwing it.
        /// </summary>
        public static IDisposable CatchAndLogErrors<T>(this IObservable<T> source)
        {
            return source.Subscribe(_ => { }, e => LogError("Unhandled error", e));
        }

        private static string Write(string level, string message, object category)
        {
            var from = category == null ? null : category is string ? (string)category : category.GetType().Name;
            LogExtensions.Output?.Invoke(level, from == null ? message : $"{message} [{from}]");
            return message;
        }
    }
}
