/*
 * Reports a constant battery status, emitted once: charging, full level 1 and no time-left
 * estimate.
 */
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using System;
using System.Reactive;
using System.Reactive.Linq;

namespace SelmeNex.App.Remote
{
    public class NoBatteryStatus : IBatteryStatusProvider
    {
        public IObservable<BatteryStatus> GetStatus()
        {
            return new BatteryStatus(isCharging: true,
                               level: 1F,
                               timeLeft: null).ToObservable();
        }
    }
}
