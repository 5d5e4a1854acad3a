// Stand-in for the macOS main run loop (no macOS here): the queue of work for the main thread.
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Foundation
{
    /// <summary>
    /// The main thread's work queue. NSApplication.Init / Main mark the main thread; InvokeOnMainThread
    /// and BeginInvokeOnMainThread post here; NSApplication.Main, modal loops and CFRunLoop.RunInMode
    /// pump it. Before any thread is marked as main there is no loop to post to, so work runs inline.
    /// </summary>
    internal static class MainQueue
    {
        static readonly object _gate = new object();
        static readonly Queue<Action> _items = new Queue<Action>();
        static Thread _mainThread;

        /// <summary>
        /// As NSApplication.Init does under Xamarin.Mac, the main thread also gets a
        /// SynchronizationContext that posts to this queue.
        /// </summary>
        public static void MarkMainThread()
        {
            _mainThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new MainQueueSynchronizationContext());
        }

        public static bool HasMainThread
        {
            get { return _mainThread != null; }
        }

        public static bool IsMainThread
        {
            get { return _mainThread == Thread.CurrentThread; }
        }

        /// <summary>
        /// Queues the action for the main thread (runs it now if there is no main thread yet).
        /// </summary>
        public static void Post(Action action)
        {
            if (!HasMainThread)
            {
                action();
                return;
            }

            lock (_gate)
            {
                _items.Enqueue(action);
                Monitor.PulseAll(_gate);
            }
        }

        /// <summary>
        /// Runs the action on the main thread: inline when already there (or when there is no main
        /// thread), else posts it and waits. An exception it throws is rethrown to the caller.
        /// </summary>
        public static void Invoke(Action action)
        {
            if (!HasMainThread || IsMainThread)
            {
                action();
                return;
            }

            Exception error = null;
            var done = new ManualResetEventSlim(false);
            Post(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    error = e;
                }
                finally
                {
                    done.Set();
                }
            });
            done.Wait();

            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        /// <summary>
        /// Runs one queued item, waiting up to the timeout for one to arrive. Returns whether one ran.
        /// </summary>
        public static bool RunOne(TimeSpan timeout)
        {
            Action next;
            lock (_gate)
            {
                if (_items.Count == 0 && timeout > TimeSpan.Zero)
                {
                    Monitor.Wait(_gate, timeout);
                }

                if (_items.Count == 0)
                {
                    return false;
                }

                next = _items.Dequeue();
            }

            next();
            return true;
        }

        /// <summary>
        /// Pumps the queue until the condition holds; the condition is checked at least every 50 ms.
        /// </summary>
        public static void RunUntil(Func<bool> done)
        {
            while (!done())
            {
                RunOne(TimeSpan.FromMilliseconds(50));
            }
        }

        /// <summary>
        /// Ends the main loop: no thread is main any more (so later work runs inline) and what is still
        /// queued runs now, on the calling thread, so nobody waits for it forever.
        /// </summary>
        public static void Release()
        {
            Action[] left;
            lock (_gate)
            {
                _mainThread = null;
                left = _items.ToArray();
                _items.Clear();
            }

            foreach (var action in left)
            {
                action();
            }
        }

        /// <summary>
        /// Wakes a pump waiting for work so it re-checks its condition.
        /// </summary>
        public static void Wake()
        {
            lock (_gate)
            {
                Monitor.PulseAll(_gate);
            }
        }
    }

    /// <summary>
    /// The main thread's SynchronizationContext: Post queues on the main thread, Send runs there and waits.
    /// </summary>
    internal class MainQueueSynchronizationContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state)
        {
            MainQueue.Post(() => d(state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            MainQueue.Invoke(() => d(state));
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }
    }
}
