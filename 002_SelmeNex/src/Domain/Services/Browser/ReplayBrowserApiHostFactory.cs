/*
 * Attaches a JavaScript API bridge and a set of native API handlers to the browser that the
 * browser factory opens for a URL, and hands the result to the caller as an observable. Each
 * browser-and-host pair the factory emits is wired up once: console output goes to the logger, a
 * ReplayBrowserJsApiBridge is built over the host and the page APIs, the handlers are added, and
 * the zoom hack is configured. The browser, bridge and host are then registered in the shared
 * container. The first host wired is cached in a field, and later emissions, including those from
 * later Create calls, return it unchanged.
 */
using System;
using System.Reactive.Linq;
using SelmeNex.App.Helpers;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Browser.BrowserApiHandlers;
using SelmeNex.Domain.Services.CEF.BrowserApiHandlers;
using Autofac;

namespace SelmeNex.Domain.Services.Browser
{
	public class ReplayBrowserApiHostFactory : IBrowserApiHostFactory
	{
		private readonly IReplayAppConfigManager _appConfigManager;
        private readonly IAppInfoProvider         _appInfoProvider;
		private readonly IProfileManager          _profileManager;
		private readonly IDataExtractorManager    _dataExtractorManager;
		private readonly IBatteryService          _batteryService;
		private readonly IKeyboardLayoutService   _keyboardLayoutService;
		private readonly IRemoteClient            _remoteClient;
		private readonly IUrlRequestHandler       _requestHandler;
		private readonly IReplayBrowserFactory    _browserFactory;
		private readonly IReplayUIThread          _ui;
		private readonly IReplayAppConsts         _appConsts;
		private readonly IBrowserPageApi[]        _pageApis;
		private readonly ILockedDownBrowserService _lockedDownBrowserService;
		private readonly JSFixZoomHack            _zoomHack;

		private readonly string[] IgnoredLogs = new string[] {"String resource is missing", "missing string resources"};

		public ReplayBrowserApiHostFactory(IReplayAppConfigManager appConfigManager,
		                                   IAppInfoProvider appInfoProvider,
		                                   IProfileManager profileManager,
		                                   IDataExtractorManager dataExtractorManager,
		                                   IBatteryService batteryService,
		                                   IKeyboardLayoutService keyboardLayoutService,
		                                   
		                                   ILockedDownBrowserService lockedDownBrowserService,
		                                   
		                                   IRemoteClient remoteClient,
		                                   IUrlRequestHandler requestHandler,
		                                   IReplayBrowserFactory browserFactory,
		                                   IReplayUIThread ui,
		                                   IReplayAppConsts appConsts,

		                                   IBrowserPageApi[] pageApis,
		                                   JSFixZoomHack zoomHack

		)
		{
			this._appConsts = appConsts;
			this._pageApis = pageApis;
            _zoomHack = zoomHack;
            _appConfigManager = appConfigManager;
            _appInfoProvider = appInfoProvider;
            _profileManager = profileManager;
			_dataExtractorManager = dataExtractorManager;
			_batteryService = batteryService;
			_keyboardLayoutService = keyboardLayoutService;
			_remoteClient = remoteClient;
			_requestHandler = requestHandler;
			_browserFactory = browserFactory;
			_ui = ui;
			_appConsts = appConsts;
			_lockedDownBrowserService = lockedDownBrowserService;
		}

		/// <summary>
		/// The one host this factory wires up. While it is null, the next emission is wired; after
		/// that it is returned as is.
		/// </summary>
		private IBrowserApiHost _apiHost;

        public IObservable<IBrowserApiHost> Create(string url)
		{
			Logger.LogDebug("Creating Browser API host");

			return _browserFactory.Create(url, _requestHandler)
			                      .Select(browserAndApiHost =>
			                      {
				                      // Returning early skips all wiring, so the bridge, handlers
				                      // and container entries from the first host are not rebuilt
				                      // for later browsers.
				                      if (_apiHost != null)
				                      {
					                      Logger.LogDebug("Using cached API host");
					                      return _apiHost;
				                      }

				                      var browser = browserAndApiHost.Browser;
				                      _apiHost = browserAndApiHost.Api;
				                      // The field is assigned before this check, so a null host
				                      // leaves the cache empty and a later emission is wired
				                      // again. The exception goes to the subscriber through
				                      // Select.
				                      if (_apiHost == null) throw new Exception("Cant attach api to null api host");

				                      // Browser console messages go to the raw log with an empty
				                      // thread name, and the subscription is tied to the host's
				                      // lifetime.
				                      browser.Console.Do(log => Logger.LogRaw(log, Logger.WithThreadName("")))
				                             .CatchAndLogErrors()
				                             .DisposedBy(_apiHost);

				                      // The bridge re-injects the page API scripts after each page
				                      // load and forwards page requests back to this host.
				                      var replayApi = new ReplayBrowserJsApiBridge(_apiHost, _pageApis);
				                      _apiHost.SetupJsApiBridge(replayApi);

				                      // The host's initialized and termination raisers are passed
				                      // as delegates so the handler can fire those host events
				                      // itself.
				                      _apiHost.AddApiHandler(new HostAppApiHandler(_appConfigManager, _appInfoProvider, _profileManager, _lockedDownBrowserService,  _apiHost.RaiseInitializedEvent, _apiHost.RaiseTerminationEvent));
				                      _apiHost.AddApiHandler(new BatteryApiHandler(_batteryService));
				                      _apiHost.AddApiHandler(new KeyboardLayoutApiHandler(_ui, _keyboardLayoutService));
				                      // This handler is also disposed with the host, unlike the
				                      // other handlers added here.
				                      _apiHost.AddApiHandler(new RemoteApiBrowserHandler(_remoteClient).DisposedBy(_apiHost));
				                      _apiHost.AddApiHandler(new DataExtractApiHandler(_dataExtractorManager));
				                      
				                      _zoomHack.SetConfig(_apiHost, _appConsts);
				            
				                      // ExternallyOwned stops the container from disposing these
				                      // instances, and AsImplementedInterfaces makes each
				                      // resolvable by its interfaces as a single shared instance.
				                      ReplayAppBridge.UpdateContainer(cb =>
				                      {
					                      cb.Register(_ => browser).AsImplementedInterfaces().SingleInstance().ExternallyOwned();
					                      {
						                      cb.Register(_ => replayApi).AsImplementedInterfaces().SingleInstance().ExternallyOwned();
					                      }
					                      {
						                      cb.Register(_ => _apiHost).AsImplementedInterfaces().SingleInstance().ExternallyOwned();
					                      }
				                      });

				                      Logger.LogDebug("created APIHost");
				                      return _apiHost;
			                      });
		}
    }
}
