// Stand-in for macOS CoreFoundation (no macOS here): the main run loop and CFString this project uses.
using System;
using System.Diagnostics;
using Foundation;
using ObjCRuntime;

namespace CoreFoundation
{
    public enum CFRunLoopExitReason
    {
        TimedOut = 3,
        HandledSource = 4
    }

    /// <summary>
    /// Only the main run loop exists: running it pumps the main-thread queue that
    /// InvokeOnMainThread / BeginInvokeOnMainThread post to.
    /// </summary>
    public class CFRunLoop
    {
        static readonly CFRunLoop _main = new CFRunLoop();

        CFRunLoop()
        {
        }

        public static CFRunLoop Main
        {
            get { return _main; }
        }

        /// <summary>
        /// Runs queued main-thread work for up to the given seconds. The mode is ignored (there is one
        /// queue). With returnAfterSourceHandled it returns after the first item that ran.
        /// </summary>
        public CFRunLoopExitReason RunInMode(NSString mode, double seconds, bool returnAfterSourceHandled)
        {
            var clock = Stopwatch.StartNew();
            var limit = TimeSpan.FromSeconds(Math.Max(0, seconds));
            while (true)
            {
                var left = limit - clock.Elapsed;
                if (left < TimeSpan.Zero)
                {
                    left = TimeSpan.Zero;
                }

                var ran = MainQueue.RunOne(left);

                if (ran && returnAfterSourceHandled)
                {
                    return CFRunLoopExitReason.HandledSource;
                }

                if (clock.Elapsed >= limit)
                {
                    return CFRunLoopExitReason.TimedOut;
                }
            }
        }
    }

    public class CFString
    {
        readonly string _value;

        public CFString(string str)
        {
            _value = str;
        }

        /// <summary>
        /// There is no native string here, so the handle is Zero.
        /// </summary>
        public NativeHandle Handle
        {
            get { return NativeHandle.Zero; }
        }

        public override string ToString()
        {
            return _value;
        }
    }
}
