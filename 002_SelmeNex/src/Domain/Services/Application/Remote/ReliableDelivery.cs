/*
 * Keeps a thread-safe map of in-flight items keyed by a caller-supplied id. Callers Track an item
 * when it is sent and UnTrack it by id when it is settled. A timer started in the constructor
 * fires at once and then every two minutes. Each time, it hands the live map to an optional
 * callback and logs any entries still outstanding. Dispose stops that timer.
 */
using System;
using System.Collections.Concurrent;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;

namespace SelmeNex.Domain.Services.Application.Remote
{
	public class ReliableDelivery<T> : IDisposable
	{
        public ConcurrentDictionary<string, T> Tracking { get; }

        private readonly Func<T, string> _idSelector;
		private IDisposable _deliveryWatcher;

        public ReliableDelivery(Func<T, string> idSelector, Action<ConcurrentDictionary<string, T>> onOustanding = null)
        {
            Tracking = new ConcurrentDictionary<string, T>();
            _idSelector = idSelector;
            _deliveryWatcher = Observable.Timer(DateTimeOffset.Now, TimeSpan.FromMinutes(2))
                .Do(_ => {
                    onOustanding?.Invoke(Tracking);

                    if (Tracking.Count > 0)
                    {
                        Logger.LogDebug($"Outstanding requests {Tracking.Count} ", "ReliableDelivery");
                        foreach (var kv in Tracking)
                        {
                            Logger.LogDebug(kv.ToJson() ?? "");
                            Logger.LogDebug("######################");
                        }
                        Logger.LogDebug("######################");
                    }
                })
                .CatchAndLogErrors();
        }

        /// <summary>
        /// Returns its argument unchanged either way. An id already present keeps its first item,
        /// and the new one is not stored.
        /// </summary>
        public T Track(T something)
		{
			var id = _idSelector(something);
			if(Tracking.ContainsKey(id))
			{
				Logger.LogDebug("ALREADY TRACKING", id);
				return something; //already tracking
			}
			// Retries TryAdd every 10 ms until the add succeeds.
			while(!Tracking.TryAdd(id, something))
			{
				Thread.Sleep(10);
				Logger.LogDebug("CANT ADD TO TRACKING", id);
			}
			return something;
		}

		/// <summary>
		/// Removes and returns the item stored for id. An unknown id, a failed removal or any
		/// exception yields default(T), so these cases look the same to the caller as a stored
		/// default value.
		/// </summary>
		public T UnTrack(string id)
		{
			try
			{
				if(!Tracking.ContainsKey(id))
				{
					Logger.LogDebug("NOT TRACKING", id);
					return default(T);
				}
				
				T something;
				if(!Tracking.TryRemove(id, out something))
				{
					Logger.LogRaw("CANT UNTRACK", "WARN]["+id);
				}
                return something;
			}
			catch(Exception e)
			{
				Logger.LogError("NOTHING TO UNTRACK "+id+" ?!?", e);
                return default(T);
			}
		}

    	public void Dispose()
		{
            Logger.LogDebug("Stopping delivery watcher");
			_deliveryWatcher.Dispose();
		}
	}
}
