// Stand-in for macOS Foundation (no macOS here): bundle, process info, notifications, run-loop modes, cookies and URL cache.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;

namespace Foundation
{
    /// <summary>
    /// The app's bundle: its folder is the program's base directory, its identifier the entry
    /// assembly's name, and CFBundleVersion the entry assembly's version.
    /// </summary>
    public class NSBundle : NSObject
    {
        static readonly object _gate = new object();
        static NSBundle _mainBundle;

        NSBundle(string bundlePath, string bundleIdentifier, string version)
        {
            BundlePath = bundlePath;
            BundleIdentifier = bundleIdentifier;
            // Only these two keys are present, whereas a real bundle's Info.plist carries many
            // more, so a lookup of any other key gives null here.
            var info = new NSMutableDictionary();
            info["CFBundleIdentifier"] = new NSString(bundleIdentifier);
            info["CFBundleVersion"] = new NSString(version);
            InfoDictionary = info;
        }

        public static NSBundle MainBundle
        {
            get
            {
                lock (_gate)
                {
                    if (_mainBundle == null)
                    {
                        var entry = Assembly.GetEntryAssembly();
                        var name = entry == null ? null : entry.GetName();
                        var identifier = name == null ? "app" : name.Name;
                        var version = name == null || name.Version == null ? "1.0.0.0" : name.Version.ToString();
                        var path = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        _mainBundle = new NSBundle(path, identifier, version);
                    }

                    return _mainBundle;
                }
            }
        }

        public string BundlePath { get; private set; }
        public string BundleIdentifier { get; private set; }
        public NSDictionary InfoDictionary { get; private set; }
    }

    public struct NSOperatingSystemVersion
    {
        public nint Major;
        public nint Minor;
        public nint PatchVersion;

        public NSOperatingSystemVersion(nint major, nint minor, nint patchVersion)
        {
            Major = major;
            Minor = minor;
            PatchVersion = patchVersion;
        }

        public override string ToString()
        {
            return Major + "." + Minor + "." + PatchVersion;
        }
    }

    /// <summary>
    /// Reports a fixed macOS version (14.0.0), as there is no macOS here.
    /// </summary>
    public class NSProcessInfo : NSObject
    {
        static readonly NSProcessInfo _processInfo = new NSProcessInfo();

        NSProcessInfo()
        {
        }

        public static NSProcessInfo ProcessInfo
        {
            get { return _processInfo; }
        }

        public NSOperatingSystemVersion OperatingSystemVersion
        {
            get { return new NSOperatingSystemVersion(14, 0, 0); }
        }
    }

    public enum NSSearchPathDirectory : ulong
    {
        ApplicationDirectory = 1
    }

    [Flags]
    public enum NSSearchPathDomain : ulong
    {
        All = 0x0ffff
    }

    public class NSNotification : NSObject
    {
        NSNotification(string name, NSObject obj, NSDictionary userInfo)
        {
            Name = name;
            Object = obj;
            UserInfo = userInfo;
        }

        public static NSNotification FromName(string name, NSObject obj)
        {
            return new NSNotification(name, obj, null);
        }

        public string Name { get; private set; }
        public NSObject Object { get; private set; }
        public NSDictionary UserInfo { get; private set; }
    }

    /// <summary>
    /// Takes observers; nothing here posts notifications.
    /// </summary>
    public class NSNotificationCenter : NSObject
    {
        public NSObject AddObserver(NSString aName, Action<NSNotification> notify)
        {
            return new NSObject();
        }
    }

    public enum NSRunLoopMode
    {
        Default,
        Common,
        ModalPanel,
        EventTracking
    }

    public static class NSRunLoopModeExtensions
    {
        public static NSString GetConstant(this NSRunLoopMode self)
        {
            switch (self)
            {
                case NSRunLoopMode.Common:
                    return new NSString("kCFRunLoopCommonModes");
                case NSRunLoopMode.ModalPanel:
                    return new NSString("NSModalPanelRunLoopMode");
                case NSRunLoopMode.EventTracking:
                    return new NSString("NSEventTrackingRunLoopMode");
                default:
                    return new NSString("kCFRunLoopDefaultMode");
            }
        }
    }

    /// <summary>
    /// The cookie store the WKWebView stand-in sends and receives cookies through.
    /// </summary>
    public class NSHttpCookieStorage : NSObject
    {
        static readonly NSHttpCookieStorage _sharedStorage = new NSHttpCookieStorage();

        readonly CookieContainer _container = new CookieContainer();

        NSHttpCookieStorage()
        {
        }

        public static NSHttpCookieStorage SharedStorage
        {
            get { return _sharedStorage; }
        }

        internal CookieContainer Container
        {
            get { return _container; }
        }

        public void RemoveCookiesSinceDate(NSDate date)
        {
            var since = (DateTime)date;
            // Matching is by Cookie.TimeStamp, the time each cookie object was created, compared
            // in UTC against the given date.
            ExpireCookies(cookie => cookie.TimeStamp.ToUniversalTime() >= since);
        }

        internal void ExpireCookies(Predicate<Cookie> match)
        {
            foreach (Cookie cookie in _container.GetAllCookies())
            {
                if (match(cookie))
                {
                    // Matching cookies are only marked expired, which stops CookieContainer from
                    // sending them, whereas Foundation deletes them from the store.
                    cookie.Expired = true;
                }
            }
        }
    }

    /// <summary>
    /// Nothing is cached by the stand-in web view, so clearing has nothing to remove.
    /// </summary>
    public class NSUrlCache : NSObject
    {
        static readonly NSUrlCache _sharedCache = new NSUrlCache();

        NSUrlCache()
        {
        }

        public static NSUrlCache SharedCache
        {
            get { return _sharedCache; }
        }

        public void RemoveAllCachedResponses()
        {
        }
    }
}
