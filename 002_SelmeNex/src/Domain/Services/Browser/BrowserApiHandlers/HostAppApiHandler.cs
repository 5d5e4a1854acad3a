/*
 * Serves the browser's "hostApp" calls by mapping each method name to a handler that reads or
 * changes host state. Version info comes from the app info provider. The device record is read
 * from the app config, with the profile record as a fallback, and updates are written back through
 * the config manager. Lock-down status goes through the locked-down browser service, and two
 * optional callbacks handle initialization and termination requests. Device IDs and names are
 * trimmed and checked against length patterns, and an invalid value throws before the config is
 * touched.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Text.RegularExpressions;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Browser.BrowserApiHandlers.Common;
using SelmeNex.Domain.Services.Browser.BrowserApiHandlers.Common.MethodHandlers;
using RenbeNex.Contracts;
using Newtonsoft.Json.Linq;

namespace SelmeNex.Domain.Services.Browser.BrowserApiHandlers
{
    public class HostAppApiHandler : Common.BrowserApiHandler
    {
        private readonly IReplayAppConfigManager _appConfigManager;
        private readonly IAppInfoProvider _appInfoProvider;
        private readonly IProfileManager _profileManager;
        private readonly ILockedDownBrowserService _lockedDownBrowserService;
        /// <summary>
        /// Optional; when null, notifyInitialized does nothing, and a null _onTerminationRequested
        /// likewise makes requestTermination do nothing.
        /// </summary>
        private readonly Action _onInitialized;
        private readonly Action _onTerminationRequested;

        public HostAppApiHandler(
            IReplayAppConfigManager appConfigManager,
            IAppInfoProvider appInfoProvider,
            IProfileManager profileManager,
            ILockedDownBrowserService lockedDownBrowserService,
            Action onInitialized = null,
            Action onTerminationRequested = null)
        {
            if (appConfigManager == null) throw new ArgumentNullException(nameof(appConfigManager));
            if (appInfoProvider == null) throw new ArgumentNullException(nameof(appInfoProvider));
            if (profileManager == null) throw new ArgumentNullException(nameof(profileManager));
            if (lockedDownBrowserService == null)
            {
                throw new ArgumentNullException(nameof(lockedDownBrowserService));
            }

            _appConfigManager = appConfigManager;
            _appInfoProvider = appInfoProvider;
            _lockedDownBrowserService = lockedDownBrowserService;
            _profileManager = profileManager;
            _onInitialized = onInitialized;
            _onTerminationRequested = onTerminationRequested;
        }

        public override string Name => "hostApp";

        protected override IReadOnlyDictionary<string, IBrowserApiHandler> CreateMethodHandlers() => new Dictionary<string, IBrowserApiHandler>
        {
            ["notifyInitialized"] = new Common.MethodHandlers.BrowserApiHandler(
                () =>
                {
                    _onInitialized?.Invoke();
                }),
            ["getAppVersionInfo"] = new GenericResBrowserApiHandler<GetAppVersionInfoResult>(
                () => new GetAppVersionInfoResult(_appInfoProvider.VersionNumber, _appInfoProvider.VersionName)),
            ["getDeviceRecord"] = new GenericResBrowserApiHandler<GetDeviceRecordResult>(() =>
            {
                // Either source may be null; the null-conditional reads then give a null field
                // rather than throwing.
                var config = _appConfigManager.Get();
                var profileDevice = _profileManager.GetProfileDeviceRecord();
                // Each field falls back on its own: a config with DeviceId "A1" but no DeviceName,
                // plus a profile record named "Lab", yields Id "A1" and Name "Lab".
                return new GetDeviceRecordResult(
                    config?.DeviceId ?? profileDevice?.Id,
                    config?.DeviceName ?? profileDevice?.Name);
            }),

            ["setDeviceRecord"] = new GenericArgsBrowserApiHandler<SetDeviceRecordArgs>(args =>
            {
                // Trimming comes before validation, so "  K7  " is stored as "K7", while an
                // all-whitespace ID becomes empty and fails the 1 to 20 length check.
                var deviceId = args.Id?.Trim();
                if (deviceId == null || !DeviceIdRegex.IsMatch(deviceId))
                {
                    throw new Exception($"Given device ID \"{deviceId ?? "{NULL}"}\" has invalid format.");
                }

                // A missing name is allowed and stays null; a present name is trimmed and may end
                // up empty.
                var deviceName = args.Name?.Trim();
                if (deviceName != null && !DeviceNameRegex.IsMatch(deviceName))
                {
                    throw new Exception($"Given device name \"{deviceName}\" has invalid format.");
                }

                // Both fields are overwritten together, so a call without a name clears any stored
                // name even when the ID is unchanged.
                _appConfigManager.Modify(config =>
                {
                    config.DeviceId = deviceId;
                    config.DeviceName = deviceName;
                });
            }),
            ["requestTermination"] = new Common.MethodHandlers.BrowserApiHandler(
                () =>
                {
                    _onTerminationRequested?.Invoke();
                }),
            ["lockDownBrowser"] = new Common.MethodHandlers.BrowserApiHandler(locked =>
            {
                var should = JsonSerializer.Deserialize<bool?>(locked ?? "");
                // A non-null boolean locks (true) or unlocks (false), and the current status is
                // returned either way.
                if (should != null)
                {
                    _lockedDownBrowserService.SetStatus(new LockDownStatus(should.Value));
                }
                // The status is read after any SetStatus call above, so a lock request answers
                // with the status that follows it.
                return JsonSerializer.Serialize(_lockedDownBrowserService.Status.Value());
            })
        };

        /// <summary>
        /// Because '.' does not match a newline, an ID with an embedded line break fails even when
        /// it is short enough; the pattern sees the trimmed value.
        /// </summary>
        private static readonly Regex DeviceIdRegex = new Regex("^.{1,20}$", RegexOptions.Compiled);

        /// <summary>
        /// Unlike the ID, zero length is allowed here, so an empty or whitespace-only name passes
        /// and is stored as an empty string.
        /// </summary>
        private static readonly Regex DeviceNameRegex = new Regex("^.{0,100}$", RegexOptions.Compiled);

        /// <summary>
        /// Payload of getDeviceRecord; either property is null when neither the config nor the
        /// profile supplies a value.
        /// </summary>
        public class GetDeviceRecordResult
        {
            public GetDeviceRecordResult(string id, string name)
            {
                Id = id;
                Name = name;
            }

            public string Id { get; }

            public string Name { get; }
        }

        /// <summary>
        /// Argument of setDeviceRecord as sent by the browser; both values are trimmed and
        /// validated before they are stored.
        /// </summary>
        public class SetDeviceRecordArgs
        {
            public SetDeviceRecordArgs(string id, string name)
            {
                Id = id;
                Name = name;
            }

            public string Id { get; }

            public string Name { get; }
        }

        public class GetAppVersionInfoResult : IValidReplayMessage, IValidServiceMessage
        {
            public GetAppVersionInfoResult(string number, string name)
            {
                Number = number;
                Name = name;
            }
            public string Number { get; }

            public string Name { get; }
        }
    }
}
