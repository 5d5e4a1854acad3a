/*
 * Deletes whole directory trees and reports whether anything failed. Blank and non-existent paths
 * are dropped first, then each remaining directory is deleted recursively. A second pass deletes
 * files one by one from any directory that still exists after that.
 */
namespace SelmeNex.Domain.Services.Application.Helpers
{
    using System;
    using System.IO;
    using System.Linq;
    using SelmeNex.Domain.Services.Application.Remote;
    using Rxns;

    public static class Cleaner
    {
        public static bool CleanDirectory(params string[] dirs)
        {
            // This value is returned as is, so true means at least one delete failed, not that
            // cleaning succeeded.
            var anyErrors = false;
            dirs = dirs.Where(d => !d.IsNullOrWhiteSpace())
                .Where(Directory.Exists)
                .ToArray();


            foreach (var d in dirs)
            {
                try
                {
                    var parent = d.GetParentDir();

                    // A directory for which GetParentDir yields null is never deleted, either in
                    // this loop or in the file pass below.
                    if(parent == null)
                    {
                        Logger.LogInfo("Skipping " + d + " because its a child of the root drive and this is likely an error");
                        continue;
                    }

                    Logger.LogInfo("Deleting",d);

                    Directory.Delete(d, true);
                }
                catch (Exception e)
                {
                    Logger.LogError("Cant delete " + d, e);

                    anyErrors = true;
                }
            }

            // Only directories that survived the first loop add files here, for example one whose
            // recursive delete stopped on a locked file. Their now-empty subfolders are left in
            // place.
            var files = dirs.SelectMany(d => !Directory.Exists(d) || d.GetParentDir() == null
                ? new string[0] 
                : Directory.GetFiles(d, "*.*", SearchOption.AllDirectories))
                .ToArray();

            foreach (var f in files)
            {
                try
                {
                    Logger.LogInfo("Deleting", f);

                    File.Delete(f);
                }
                catch (Exception e)
                {
                    Logger.LogError("Cant delete " + f, e);

                    anyErrors = true;
                }
            }

            // The count is of directories that existed at the start, not of those actually
            // removed.
            Logger.LogDebug($"Finished cleaning {dirs.Length} folders");

            return anyErrors;
        }
    }
}
