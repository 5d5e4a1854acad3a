/*
 * Lets one side pause and resume work while other code awaits the pause through a token. While
 * paused, the source holds a TaskCompletionSource whose task waiters await. Resuming swaps it out
 * and completes it, which releases all those waiters together. PauseToken is a copyable handle
 * onto the source, and a default token never reports a pause.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SelmeNex.Domain.Interfaces
{
    public class PauseTokenSource
    {
        internal static readonly Task CompletedTask = Task.FromResult(true);

        private volatile TaskCompletionSource<bool> _paused;

        public void Pause()
        {
            IsPaused = true;
        }

        public void Resume()
        {
            IsPaused = false;
        }

        public bool IsPaused
        {
            get => _paused != null;
            set
            {
                if (value)
                {
                    // Installs a new completion source only when none exists, so pausing twice
                    // keeps the first task and the waiters already attached to it.
                    Interlocked.CompareExchange(
                        ref _paused, new TaskCompletionSource<bool>(), null);
                }
                else
                {
                    while (true)
                    {
                        var tcs = _paused;
                        if (tcs == null) return;
                        // Clears the field only if it still holds the source just read, then
                        // completes that source, so each source is completed once; if the field
                        // changed in between, the loop rereads it.
                        if (Interlocked.CompareExchange(ref _paused, null, tcs) == tcs)
                        {
                            tcs.SetResult(true);
                            break;
                        }
                    }
                }
            }
        }

        public PauseToken Token => new PauseToken(this);

        internal Task WaitWhilePausedAsync()
        {
            var cur = _paused;
            return cur != null ? cur.Task : CompletedTask;
        }
    }

    public struct PauseToken
    {
        private readonly PauseTokenSource _source;
        internal PauseToken(PauseTokenSource source) { _source = source; }

        /// <summary>
        /// A default token such as None has no source, so it reports not paused and its wait
        /// returns the already completed task.
        /// </summary>
        public bool IsPaused => _source != null && _source.IsPaused;

        public Task WaitWhilePausedAsync()
        {
            return IsPaused ?
                _source.WaitWhilePausedAsync() :
                PauseTokenSource.CompletedTask;
        }

        public static PauseToken None => new PauseToken();
    }

}
