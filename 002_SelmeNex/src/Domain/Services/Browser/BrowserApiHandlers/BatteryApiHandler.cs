/*
 * Exposes the battery service to the browser under the name "battery": getStatus returns the
 * service's current status, and each StatusChanged event from the service is raised to the browser
 * as "statusChanged" with the status as its payload.
 */
using System;
using System.Collections.Generic;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Browser.BrowserApiHandlers.Common;
using SelmeNex.Domain.Services.Browser.BrowserApiHandlers.Common.MethodHandlers;

namespace SelmeNex.Domain.Services.Browser.BrowserApiHandlers
{
    public class BatteryApiHandler : Common.BrowserApiHandler
    {
        private readonly IBatteryService _batteryService;

        public BatteryApiHandler(IBatteryService batteryService)
        {
            if (batteryService == null) throw new ArgumentNullException(nameof(batteryService));
            _batteryService = batteryService;

            // Subscribed in the constructor, so status changes reach the browser from construction
            // onward, without any getStatus call first.
            _batteryService.StatusChanged += (sender, status) => RaiseEvent("statusChanged", status);
        }

        public override string Name => "battery";

        protected override IReadOnlyDictionary<string, IBrowserApiHandler> CreateMethodHandlers() => new Dictionary<string, IBrowserApiHandler>
        {
            ["getStatus"] = new GenericResBrowserApiHandler<BatteryStatus>(() => _batteryService.GetStatus()),
        };
    }
}
