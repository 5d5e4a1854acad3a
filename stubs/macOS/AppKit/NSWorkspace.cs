// Stand-in for macOS AppKit (no macOS here): NSWorkspace over this process and the processes it started, an in-memory NSPasteboard and an NSAppleScript that runs nothing.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Foundation;

namespace AppKit
{
    public class NSRunningApplication : NSObject
    {
        internal NSRunningApplication(int processIdentifier, string bundleIdentifier, string localizedName)
        {
            ProcessIdentifier = processIdentifier;
            BundleIdentifier = bundleIdentifier;
            LocalizedName = localizedName;
        }

        public int ProcessIdentifier { get; private set; }
        public string BundleIdentifier { get; private set; }
        public string LocalizedName { get; private set; }

        /// <summary>
        /// Activating this app's own entry activates NSApplication; other processes have no windows
        /// here, so activating them does nothing.
        /// </summary>
        public bool Activate(NSApplicationActivationOptions options)
        {
            if (ProcessIdentifier != Environment.ProcessId)
            {
                return false;
            }

            NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
            return true;
        }
    }

    /// <summary>
    /// RunningApplications lists this process (under the main bundle's identifier) and the processes
    /// it started (under their process name), never the machine's other processes. While "runningApplications" is observed,
    /// the process list is polled and each new process is reported on the main-thread queue.
    /// </summary>
    public class NSWorkspace : NSObject
    {
        const string RunningApplicationsKey = "runningApplications";

        static readonly NSWorkspace _sharedWorkspace = new NSWorkspace();
        static readonly NSString _sessionDidBecomeActiveNotification = new NSString("NSWorkspaceSessionDidBecomeActiveNotification");

        readonly object _gate = new object();
        readonly Dictionary<int, NSRunningApplication> _known = new Dictionary<int, NSRunningApplication>();
        readonly NSNotificationCenter _notificationCenter = new NSNotificationCenter();
        Thread _poller;
        int _observerCount;

        NSWorkspace()
        {
        }

        public static NSWorkspace SharedWorkspace
        {
            get { return _sharedWorkspace; }
        }

        public static NSString SessionDidBecomeActiveNotification
        {
            get { return _sessionDidBecomeActiveNotification; }
        }

        /// <summary>
        /// The workspace's own notification center; a caller posts workspace notifications to it.
        /// </summary>
        public NSNotificationCenter NotificationCenter
        {
            get { return _notificationCenter; }
        }

        public NSRunningApplication[] RunningApplications
        {
            get { return Refresh(); }
        }

        /// <summary>
        /// No URL handlers exist here, so nothing opens.
        /// </summary>
        public bool OpenUrl(NSUrl url)
        {
            return false;
        }

        public override NSObject ValueForKey(NSString key)
        {
            if (key == RunningApplicationsKey)
            {
                return NSArray.FromNSObjects(RunningApplications);
            }

            return base.ValueForKey(key);
        }

        internal override void OnObserversChanged(string key, int count)
        {
            if (key != RunningApplicationsKey)
            {
                return;
            }

            lock (_gate)
            {
                _observerCount = count;
                if (count > 0 && _poller == null)
                {
                    var seen = new HashSet<int>();
                    foreach (var app in RunningApplications)
                    {
                        seen.Add(app.ProcessIdentifier);
                    }

                    _poller = new Thread(() => Poll(seen));
                    _poller.IsBackground = true;
                    _poller.Name = "NSWorkspace runningApplications";
                    _poller.Start();
                }
            }
        }

        void Poll(HashSet<int> seen)
        {
            while (true)
            {
                Thread.Sleep(250);
                lock (_gate)
                {
                    if (_observerCount == 0)
                    {
                        _poller = null;
                        return;
                    }
                }

                var current = new HashSet<int>();
                foreach (var app in RunningApplications)
                {
                    current.Add(app.ProcessIdentifier);
                    if (!seen.Contains(app.ProcessIdentifier))
                    {
                        var launched = NSArray.FromNSObjects(app);
                        MainQueue.Post(() => NotifyObservers(RunningApplicationsKey, null, launched));
                    }
                }

                seen = current;
            }
        }

        /// <summary>
        /// Reads the process list, keeping one NSRunningApplication per live process id, in id order.
        /// Only this process and the processes it started (its descendants) are listed, so nothing
        /// else on the machine is ever seen (or closed) through the workspace.
        /// </summary>
        NSRunningApplication[] Refresh()
        {
            var processes = Process.GetProcesses();
            var alive = new SortedDictionary<int, NSRunningApplication>();
            var parents = new Dictionary<int, int>();
            foreach (var process in processes)
            {
                parents[process.Id] = ParentOf(process.Id);
            }

            lock (_gate)
            {
                foreach (var process in processes)
                {
                    using (process)
                    {
                        NSRunningApplication app;
                        if (!StartedHere(process.Id, parents))
                        {
                            continue;
                        }

                        if (!_known.TryGetValue(process.Id, out app))
                        {
                            app = Describe(process);
                            if (app == null)
                            {
                                continue;
                            }
                        }

                        alive[process.Id] = app;
                    }
                }

                _known.Clear();
                foreach (var pair in alive)
                {
                    _known[pair.Key] = pair.Value;
                }
            }

            return new List<NSRunningApplication>(alive.Values).ToArray();
        }

        static bool StartedHere(int id, Dictionary<int, int> parents)
        {
            for (var depth = 0; depth < 64 && id > 0; depth++)
            {
                if (id == Environment.ProcessId)
                {
                    return true;
                }

                if (!parents.TryGetValue(id, out id))
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// The parent process id from /proc/ID/stat (the field after the state, which follows the
        /// parenthesised name); 0 when it cannot be read.
        /// </summary>
        static int ParentOf(int id)
        {
            try
            {
                var stat = File.ReadAllText("/proc/" + id + "/stat");
                return int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        static NSRunningApplication Describe(Process process)
        {
            try
            {
                if (process.Id == Environment.ProcessId)
                {
                    return new NSRunningApplication(process.Id, NSBundle.MainBundle.BundleIdentifier, process.ProcessName);
                }

                return new NSRunningApplication(process.Id, process.ProcessName, process.ProcessName);
            }
            catch (InvalidOperationException)
            {
                // The process ended while it was being read.
                return null;
            }
        }
    }

    /// <summary>
    /// A pasteboard holding its contents in memory.
    /// </summary>
    public class NSPasteboard : NSObject
    {
        static readonly NSPasteboard _generalPasteboard = new NSPasteboard();

        readonly Dictionary<string, string> _contents = new Dictionary<string, string>();
        nint _changeCount;

        NSPasteboard()
        {
        }

        public static NSPasteboard GeneralPasteboard
        {
            get { return _generalPasteboard; }
        }

        public bool SetStringForType(string str, string dataType)
        {
            lock (_contents)
            {
                _contents[dataType] = str;
                _changeCount++;
                return true;
            }
        }

        public string GetStringForType(string dataType)
        {
            lock (_contents)
            {
                string str;
                return _contents.TryGetValue(dataType, out str) ? str : null;
            }
        }

        public nint ClearContents()
        {
            lock (_contents)
            {
                _contents.Clear();
                _changeCount++;
                return _changeCount;
            }
        }
    }

    public class NSAppleEventDescriptor : NSObject
    {
        internal NSAppleEventDescriptor()
        {
        }

        public uint TypeCodeValue
        {
            get { return 0; }
        }
    }

    /// <summary>
    /// There is no AppleScript here: every script runs as an empty run, answering an empty
    /// descriptor and no error.
    /// </summary>
    public class NSAppleScript : NSObject
    {
        public NSAppleScript(string source)
        {
            Source = source;
        }

        public string Source { get; private set; }

        public NSAppleEventDescriptor ExecuteAndReturnError(out NSDictionary errorInfo)
        {
            errorInfo = null;
            return new NSAppleEventDescriptor();
        }
    }
}
