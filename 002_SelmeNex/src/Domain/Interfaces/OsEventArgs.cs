/*
 * Lets a handler decide an OS event's fate. Abort completes EventStatusTask with true and Proceed
 * with false, only the first call counts, and if neither is called the task never completes.
 */
using System.Threading.Tasks;

namespace SelmeNex.Domain.Interfaces
{
    public abstract class OsEventArgs<TData>
    {
        protected readonly TData Data;

        protected OsEventArgs(TData data)
        {
            Data = data;
        }

        public Task<bool> EventStatusTask => _eventStatusTcs.Task;

        public void Abort() => _eventStatusTcs.TrySetResult(true);

        public void Proceed() => _eventStatusTcs.TrySetResult(false);

        private readonly TaskCompletionSource<bool> _eventStatusTcs = new TaskCompletionSource<bool>();

    }
}
