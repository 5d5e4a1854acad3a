/*
 * Reads and writes replay support files on local disk under one root folder. Every name passes
 * through WithRoot, which rejects paths that resolve outside that folder. GetFile creates a
 * missing file empty before reading it, so a first read gives an empty string instead of failing.
 * The read happens when GetFile is called, not on subscription.
 */
using System;
using System.IO;
using System.Reactive;
using System.Reactive.Concurrency;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.Domain.Interfaces.Remote;
using Newtonsoft.Json;
using Rxns;

namespace SelmeNex.App
{
    public class FileBasedReplaySupportServer : IReplaySupportServiceApi
    {
        private readonly string _rootFolder;

        public FileBasedReplaySupportServer(string rootFolder)
        {
            _rootFolder = rootFolder;
        }

        /// <summary>
        /// Resolves both paths to absolute form and requires the file's path to start with the root
        /// plus a trailing separator. For example, root "data" with file "../x.json" resolves to
        /// the parent of data and throws, and a sibling such as "data2" cannot match. The
        /// unresolved joined path is what gets returned.
        /// </summary>
        public string WithRoot(string file)
        {
            var path = _rootFolder + "/" + file;
            var root = Path.GetFullPath(_rootFolder + "/");
            var full = Path.GetFullPath(path);

            if (!full.StartsWith(root, StringComparison.Ordinal))
                throw new UnauthorizedAccessException($"'{file}' is outside of the root folder");

            return path;
        }

        public IObservable<string> GetFile(string file)
        {
            if(!File.Exists(WithRoot(file)))
                File.Create(WithRoot(file)).Dispose();
            return File.ReadAllText(WithRoot(file)).ToObservable();
        } 

        public IObservable<Unit> SaveFile(string path, string json)
        {
            return Rxn.Create(() =>
            {
                File.WriteAllText(WithRoot(path), json);
            }); 
        }
    }
}
