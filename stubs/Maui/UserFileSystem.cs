// Stand-in for MAUI's device file system, which has no implementation outside MAUI's device
// platforms: the cache is this user's cache folder (XDG_CACHE_HOME, else ~/.cache) under SelmeNex,
// app data the user's local application data under SelmeNex, and the app package the program's folder.
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace Microsoft.Maui.Storage
{
    public sealed class UserFileSystem : IFileSystem
    {
        /// <summary>
        /// Makes this MAUI's current file system, as a MAUI platform's start-up does (SetCurrent is internal).
        /// </summary>
        public static void MakeCurrent() =>
            typeof(FileSystem).GetMethod("SetCurrent", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { new UserFileSystem() });

        public string CacheDirectory => Directory.CreateDirectory(Path.Combine(
            Environment.GetEnvironmentVariable("XDG_CACHE_HOME") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache"),
            "SelmeNex")).FullName;

        public string AppDataDirectory => Directory.CreateDirectory(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelmeNex")).FullName;

        public Task<Stream> OpenAppPackageFileAsync(string filename) =>
            Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

        public Task<bool> AppPackageFileExistsAsync(string filename) =>
            Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }
}
