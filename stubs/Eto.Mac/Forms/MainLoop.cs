// Stand-in Eto platform (no Eto platform is served for Linux here): Eto's UI thread is the one main-thread queue of stubs/macOS.
using System;
using System.Threading;
using AppKit;
using CoreFoundation;
using Foundation;

namespace Eto.Mac.Forms
{
    /// <summary>
    /// Eto's UI thread is stubs/macOS's main thread: Invoke/AsyncInvoke go through
    /// NSObject.InvokeOnMainThread/BeginInvokeOnMainThread, and a modal wait runs on the main
    /// thread (the waiting thread is blocked until it ends), pumping the main queue so posted work
    /// keeps running. When no thread has been made the main thread (no NSApplication.Main or
    /// Init), posted work runs inline and a modal wait simply waits for its condition.
    /// </summary>
    internal static class MainLoop
    {
        private static NSObject App
        {
            get { return NSApplication.SharedApplication; }
        }

        public static void Post(Action action)
        {
            App.BeginInvokeOnMainThread(action);
        }

        public static void Send(Action action)
        {
            App.InvokeOnMainThread(action);
        }

        /// <summary>
        /// Runs the main queue for a dialog's EtoWindow (NSApplication.RunModalForWindow) until done
        /// holds or the app terminates. A close from any thread must close the native window on the
        /// main thread (CloseNative) so the modal session ends.
        /// </summary>
        public static void RunModal(NSWindow window, Func<bool> done)
        {
            if (!HasMainThread())
            {
                WaitFor(done);
                return;
            }
            Send(() =>
            {
                // The check and the modal session start happen on the main thread, so a close
                // posted there by another thread is handled by this session.
                while (!done())
                {
                    var response = NSApplication.SharedApplication.RunModalForWindow(window);
                    if (response == (nint)(long)NSModalResponse.Cancel)
                    {
                        // RunModalForWindow ends with no response only when the app terminated.
                        return;
                    }
                }
            });
        }

        /// <summary>
        /// Runs the main queue until done holds (a message box or file dialog, which has no
        /// window), or until NSApplication stops running. Whoever makes done true should call Wake.
        /// </summary>
        public static void RunUntil(Func<bool> done)
        {
            if (!HasMainThread())
            {
                WaitFor(done);
                return;
            }
            Send(() =>
            {
                var app = NSApplication.SharedApplication;
                var wasRunning = app.Running;
                while (!done() && !(wasRunning && !app.Running))
                {
                    CFRunLoop.Main.RunInMode(NSRunLoopMode.Default.GetConstant(), 0.05, true);
                }
            });
        }

        /// <summary>
        /// Runs at most one queued main-thread item; call it on the main thread only.
        /// </summary>
        public static void RunIteration()
        {
            CFRunLoop.Main.RunInMode(NSRunLoopMode.Default.GetConstant(), 0, true);
        }

        /// <summary>
        /// Closes the native window on the main thread, without waiting.
        /// </summary>
        public static void CloseNative(NSWindow window)
        {
            Post(window.Close);
        }

        /// <summary>
        /// Wakes a main-thread pump so it re-checks its condition.
        /// </summary>
        public static void Wake()
        {
            Post(() => { });
        }

        /// <summary>
        /// With no main thread, BeginInvokeOnMainThread runs its action inline on the caller;
        /// otherwise it always queues it (even on the main thread), so an inline run tells.
        /// </summary>
        private static bool HasMainThread()
        {
            var caller = Thread.CurrentThread;
            var ranInline = false;
            Post(() =>
            {
                if (Thread.CurrentThread == caller)
                {
                    ranInline = true;
                }
            });
            return !ranInline;
        }

        private static void WaitFor(Func<bool> done)
        {
            while (!done())
            {
                Thread.Sleep(10);
            }
        }
    }
}
