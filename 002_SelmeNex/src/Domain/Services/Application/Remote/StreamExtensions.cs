/*
 * Stream and wait-handle helpers. ToTask turns a WaitHandle into a Task that completes when the
 * handle is signalled. CopyToAsync copies a stream in fixed-size chunks while reporting the
 * running byte total, which HttpClientExtensions turns into a download fraction.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public static class StreamExtensions
    {
        /// <summary>Creates a Task that represents a WaitHandle.</summary>
        /// <param name="handle">The handle to wrap.</param>
        /// <returns>The Task wrapping the handle.</returns>
        public static Task ToTask(this WaitHandle handle)
        {
            if (handle == null) throw new ArgumentNullException(nameof(handle));

            var tcs = new TaskCompletionSource<object>();
            RegisteredWaitHandle shared = null;

            // Perform the wait asynchronously, which is required for proper WaitHandle behavior.
            var registered = ThreadPool.RegisterWaitForSingleObject(
                waitObject: handle,
                callBack: (state, timedOut) =>
                {
                    // With an infinite timeout, timedOut is never true, so the task completes only
                    // on a signal.
                    tcs.SetResult(null);

                    // Wait until the registration is published, then clean it up
                    RegisteredWaitHandle localToClose;
                    // The callback can run before RegisterWaitForSingleObject returns, for example
                    // when the handle is already signalled. It therefore spins until the
                    // registration has been stored in shared.
                    do
                    {
                        localToClose = Interlocked.CompareExchange(ref shared, null, null);
                    } while (localToClose == null);

                    // Unregister releases the thread-pool registration once the single wait has
                    // fired.
                    localToClose.Unregister(null);
                },
                state: null,
                millisecondsTimeOutInterval: Timeout.Infinite,
                executeOnlyOnce: true);

            // Publishes the registration so the spinning callback can find it and unregister it.
            Interlocked.CompareExchange(ref shared, registered, null);

            return tcs.Task;
        }

        
        public static async Task CopyToAsync(this Stream source, Stream destination, int bufferSize, IProgress<long> progress = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            if(source == null)
                throw new ArgumentNullException(nameof(source));
            if(!source.CanRead)
                throw new ArgumentException("Has to be readable", nameof(source));
            if(destination == null)
                throw new ArgumentNullException(nameof(destination));
            if(!destination.CanWrite)
                throw new ArgumentException("Has to be writable", nameof(destination));
            // Zero passes this check: it allocates an empty buffer, the first read asks for 0
            // bytes and returns 0, and the loop ends without copying.
            if(bufferSize < 0)
                throw new ArgumentOutOfRangeException(nameof(bufferSize));

            var buffer = new byte[bufferSize];
            long totalBytesRead = 0;
            int bytesRead;
            while((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) != 0)
            {
                await destination.WriteAsync(buffer, 0, bytesRead, cancellationToken).ConfigureAwait(false);
                totalBytesRead += bytesRead;
                // Reports cumulative totals. With an 81920-byte buffer and a 200000-byte source
                // whose reads fill the buffer, the reports are 81920, 163840 and 200000.
                progress?.Report(totalBytesRead);
            }
        }

        /// <summary>
        /// Returns null when dir is a root directory.
        /// </summary>
        public static DirectoryInfo GetParentDir(this string dir) => new DirectoryInfo(dir).Parent;
    }
}
