// Replacement for the Rxns library (not served by any registry): written from this project's callers.
using System.Collections.Generic;
using System.IO;

namespace Rxns.Hosting
{
    /// <summary>
    /// Where the app keeps its files.
    /// </summary>
    public interface IAppStatusCfg
    {
        string AppRoot { get; }
    }

    public class AppStatusCfg : IAppStatusCfg
    {
        public string AppRoot { get; set; }
    }

    /// <summary>
    /// The file operations the tapes need.
    /// </summary>
    public interface IFileSystemService
    {
        bool ExistsFile(string path);
        IEnumerable<string> ReadLines(string path);
        void AppendLines(string path, IEnumerable<string> lines);
    }

    public class DotNetFileSystemService : IFileSystemService
    {
        public bool ExistsFile(string path)
        {
            return File.Exists(path);
        }

        public IEnumerable<string> ReadLines(string path)
        {
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        public void AppendLines(string path, IEnumerable<string> lines)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            File.AppendAllLines(path, lines);
        }
    }
}
