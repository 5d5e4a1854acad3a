// Replacement for the Rxns library (not served by any registry): written from this project's callers.
using System;

namespace Rxns
{
    /// <summary>
    /// Logging straight off a string; each call returns the string so it can be chained.
    /// </summary>
    public static class LogExtensions
    {
        /// <summary>
        /// Receives the level and the formatted line. Writes to the console unless replaced.
        /// </summary>
        public static Action<string, string> Output = (level, line) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] {line}");

        public static string LogDebug(this string message, object context = null)
        {
            return Write("DEBUG", message, context);
        }

        public static string LogInfo(this string message, object context = null)
        {
            return Write("INFO", message, context);
        }

        public static string LogError(this string message, object context = null)
        {
            return Write("ERROR", message, context);
        }

        private static string Write(string level, string message, object context)
        {
            var from = context == null ? null : context is string || context is Exception ? context.ToString() : context.GetType().Name;
            Output?.Invoke(level, from == null ? message : $"{message} [{from}]");
            return message;
        }
    }
}
