/*
 * Runs the whole application lifecycle as one chain of Rx observables. A container is built,
 * launch arguments are parsed and the browser host is initialized. A splash screen then runs
 * startup actions, cache cleaning and module loading, the browser session runs until it reports an
 * exit reason, and a shutdown screen unlocks and unloads. Outside the PWA platform, that run
 * starts from the first config emitted by an update watcher, which keeps checking for new app
 * versions and config and copies config flags into static ReplayApp settings. Modules loaded at
 * startup go into a shared resources list, which is disposed at shutdown or on error, and
 * ReplayApp.Exit is called when the outer sequence ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.Domain.Services.Browser;
using Autofac;
using Newtonsoft.Json;
using Rxns;
using SelmeNex.Domain.Services.Application;

namespace SelmeNex.App 
{
    /// <summary>
    /// Static holder for the launch workflow; its state and hook fields are static, so they are
    /// shared by every run in the process.
    /// </summary>
    public static class ReplayAppWorkflow
    {
        /// <summary>
        /// Optional hook that receives the newly built container before the workflow starts; when
        /// left null the ?. call skips it.
        /// </summary>
        public static Action<IContainer> BeforeRunApp = null;
        /// <summary>
        /// Matched by exact, case-sensitive equality in RunReplay, so only this spelling sets
        /// wasRestarted.
        /// </summary>
        public const string IsRestartArg = "--is-restart";
        public const string IsResetArg = "--is-reset";
        /// <summary>
        /// Matches HookHostArg ignoring case under invariant culture, so both "--is-hooks-host" and
        /// "--IS-HOOKS-HOST" return true.
        /// </summary>
        private static readonly Func<string, bool> HooksHostArgSelector = arg => String.Equals(arg, HookHostArg, StringComparison.InvariantCultureIgnoreCase);
        public const string HookHostArg = "--is-hooks-host";

        /// <summary>
        /// Public entry point that builds the container from replayFactory and starts the workflow
        /// with the given command-line args.
        /// </summary>
        public static IObservable<Unit> Run(Func<IContainer> replayFactory, Action<ContainerBuilder> inputLockerContainerCfg, params string[] args)
        {
            return Rxn.DfrCreate(() =>
            {
                try
                {
                    return RunReplay(replayFactory, args);
                }
                catch (Exception e)
                {
                    // The try/catch covers only exceptions thrown while RunReplay builds the
                    // sequence; errors the sequence emits later are not logged here.
                    Logger.LogError("Replay Crashed", e);
                    // Rethrowing keeps the original exception and stack, so the subscriber still
                    // receives the failure after it is logged.
                    throw;
                }
            });
        }

        /// <summary>
        /// Flags come from the presence of the marker args: for args {"--is-reset"}, wasRestarted
        /// is false and wasReset is true; both can be true together.
        /// </summary>
        private static IObservable<Unit> RunReplay(Func<IContainer> createFactory, params string[] args)
        {
            Logger.LogDebug("Creating container");
            // A new container is created each time this runs, and the BeforeRunApp hook sees it
            // before any service is resolved.
            var container = createFactory();
            Logger.LogDebug("Before Run");
            BeforeRunApp?.Invoke(container);
            Logger.LogDebug("Starting");
            try
            {
                return StartAppWorkflow(
                    container: container,
                    wasRestarted: args.Contains(IsRestartArg),
                    wasReset: args.Contains(IsResetArg),
                    args: args);
            }
            catch (Exception e)
            {
                Logger.LogError("FATAL", e);
                // An exception thrown while building the workflow is returned as an error
                // observable instead of propagating from this method.
                return Observable.Throw<Unit>(e);
            }
        }

        /// <summary>
        /// Starts the complete workflow, including browser host, and terminates when the browser is shut down fully.
        /// </summary>
        /// <param name="container">IOC provider</param>
        /// <param name="wasRestarted">indicates if this is a restart of the app, allowing us to not attempt to clean the cache</param>
        /// <param name="wasReset">indicates we should nuke existing and revert back to factory defaults</param>
        /// <param name="args">arguments past to app</param>
        /// <returns></returns>
        public static IObservable<Unit> StartAppWorkflow(IContainer container, bool wasRestarted, bool wasReset, string[] args)
        {
            return Rxn.DfrCreate(() =>
            {

                // Filled with the results of module loading in ShowSplashScreen; Shutdown disposes
                // it through ToDisposable, and ShowErrorAndShutdownBrowser through DisposeAll.
                List<IDisposable> resources = new List<IDisposable>();
                IReplayUIDialogFactory dialogs = null;
                IReplayUIFactory uiFactory = null;
                IReplayUIFormFactory formFactory;
                IReplayAppConsts replayConsts = null;
                IReplayApp replay = null;
                IAppModuleWorkflow appModuleWorkflow;
                try
                {

                    Logger.LogDebug("Preparing url...", "Workflow");

                    replayConsts = container.Resolve<IReplayAppConsts>();

                    // The launch link is parsed only when there are launch args and none is stored
                    // yet; LaunchedWith is static, so a later run in the same process keeps the
                    // first link. A null result from FromArgs leaves it unset, and ShowBrowser
                    // then falls back to the config or index page.
                    if (replayConsts.args is { Length: > 0 } && ReplayApp.LaunchedWith == null)
                    {
                        Logger.LogDebug("Found args from launch : " + replayConsts.args.ToStringEach(","), "Workflow");
                        var teacherLaunchLink = ReplayLaunchLink.FromArgs(replayConsts.args);
                        if (teacherLaunchLink != null)
                        {
                            Logger.LogDebug("Found valid", "Workflow");
                            ReplayApp.LaunchedWith = teacherLaunchLink;
                        }
                    }

                    // Everything after this waits for the first value of browserHost.Init();
                    // FirstOrDefaultAsync also lets the chain go on if Init completes without a
                    // value.
                    IBrowserHost browserHost = container.Resolve<IBrowserHost>();
                    Logger.LogDebug("Warming up " + browserHost.GetType().Name);
                    return browserHost.Init()
                                      .FirstOrDefaultAsync()
                                      .SelectMany(_ =>
                                      {
                                          Logger.LogDebug("Host ready");
                                          // The UI factories are resolved and initialized only
                                          // once the host is ready, in the order form factory, UI
                                          // factory, dialogs, and each receives the raw args.
                                          formFactory = container.Resolve<IReplayUIFormFactory>();
                                          uiFactory = container.Resolve<IReplayUIFactory>();
                                          dialogs = container.Resolve<IReplayUIDialogFactory>();
                                          formFactory.Init(args);
                                          uiFactory.Init(args);
                                          dialogs.Init(args);

                                          replay = container.Resolve<IReplayApp>();
                                          appModuleWorkflow = container.Resolve<IAppModuleWorkflow>();

                                          var appCfgManager = container.Resolve<IReplayAppConfigManager>();
                                          var cfgManager = container.Resolve<IRemoteClientConfigManager>();
                                          var cleanCacheManager = container.Resolve<ICleanCacheManager>();
                                          
                                          // Arrays resolve every registered implementation; an
                                          // empty array means that stage of startup or cleaning
                                          // has nothing to run.
                                          var appModules = container.Resolve<IAppModule[]>();
                                          var preCleaners = container.Resolve<IAppPreCleaner[]>();
                                          // Duplicates are dropped by equality, then actions are
                                          // ordered from highest Priority down, keeping
                                          // registration order for ties: priorities 1, 5, 3 run as
                                          // 5, 3, 1.
                                          var startupActions = container.Resolve<IStartupAction[]>().Distinct().OrderByDescending(a => a.Priority).ToArray();

                                          // Only the sequence is built here; the splash, browser
                                          // and shutdown work starts when runReplay is subscribed,
                                          // and FirstAsync keeps just its first exit value.
                                          var runReplay =
                                              RunReplay(
                                                      appModuleWorkflow: appModuleWorkflow,
                                                      modules: appModules,
                                                      uiFactory: uiFactory,
                                                      cleanCacheManager: cleanCacheManager,
                                                      appConfigManager: appCfgManager,
                                                      preCleaners: preCleaners,
                                                      resources: resources,
                                                      startupActions,
                                                      wasRestarted,
                                                      wasReset,
                                                      args: args,
                                                      replay: replay,
                                                      container: container,
                                                      replayConsts: replayConsts,
                                                      remoteConfigManager: cfgManager,
                                                      dialogs: dialogs)
                                                  .Do(reason =>
                                                      Logger.LogDebug($"Replay Workflow finished with: {reason}"))
                                                  .FirstAsync();

                                          // On PWA the run is returned directly, with no update
                                          // watcher and no UI-thread invocation.
                                          if (ReplayApp.Platform == ReplayPlatform.PWA)
                                              return runReplay;

                                          // The first config emitted by the watcher, the current
                                          // one, invokes runReplay on the UI thread; later ones
                                          // are applied to the settings by the watcher while
                                          // that run goes on. The FirstAsync below ends the whole
                                          // workflow after the run completes.
                                          return WatchForCfgUpdates(updates: container.Resolve<IAppUpdateManager>(),
                                                                    client: container.Resolve<IReplaySupportServiceClient>(),
                                                                    browser: container.Resolve<IReplayBrowser>())
                                              .SelectMany((cfg, i) => i > 0 ? Observable.Empty<ExitType>() :
                                               container.Resolve<IReplayUIThread>()
                                               .InvokeOnUiThread(
                                                   "Init replay",
                                                   runReplay));
                                      })
                                      .Select(_ => default(Unit))
                                      .FirstAsync()
                                      .FinallyR(() =>
                                      {
                                          // Registered with FinallyR at the end of the outer
                                          // chain, so ReplayApp.Exit runs once that chain
                                          // terminates.
                                          Logger.LogDebug(
                                              "Exiting replay now");// this is one of the final calls before the OS exits
                                          ReplayApp.Exit();
                                      });
                }
                catch (Exception e)
                {
                    Logger.LogError("While app loading", e);
                    // Exceptions thrown before the async chain exists, such as a failed Resolve of
                    // the consts or the host, come back as an error observable.
                    return Observable.Throw<Unit>(e);
                }

            });

        }

        /// <summary>
        /// Combines three config sources: the config current at call time, configs returned by the
        /// server for each browser address change or "&lt;&lt;retry&gt;&gt;" console line, and
        /// failed-update checks. A config whose app version differs is downloaded and installed
        /// first, and any config whose tracked flags differ is applied to ReplayApp. The first
        /// emission is always the current config, which StartAppWorkflow uses to start the run.
        /// </summary>
        private static IObservable<ReplayAppConfig> WatchForCfgUpdates(
            IAppUpdateManager updates,
            IReplaySupportServiceClient client,
            IReplayBrowser browser)
        {
            // Captured once at call time and emitted first by StartWith, ahead of any server
            // result.
            var currentCfg = ReplayApp.Config;
            //check for failed updates via ui when browser is ready and observe for active retry from ui
            var firstCheck = CheckForFailedUpdates(browser, updates).Select(_ => ReplayApp.Config);

            //check on newly navigated addresses
            var navigatedCheck = browser.Console.Where(i => i.BasicallyContains("<<retry>>"))
                                        .Select(_ => browser.Address.Value())
                                        .Merge(browser.Address);

            //perform ckeks via server first
            var serverCfg = navigatedCheck.Do(_ => Logger.LogDebug("saw need to check for updates"))
                                          .SelectMany(updates.CheckForUpdate);

            // The app-version check runs only on server and failed-update configs, because
            // StartWith is placed after it; the current config goes straight to the config-apply
            // check.
            var doUpdates =
                serverCfg.Merge(firstCheck)
                         .SelectMany(cfg =>
                         {
                             Logger.LogDebug("Found update, checking if we need to apply it");
                             if (IsRequiredToUpdateReplayApp(cfg))
                             {
                                 // Download progress and hints are pushed into the browser page,
                                 // and the cfg is passed on to the config check only as the
                                 // install emits.
                                 return updates.DownloadAndInstall(cfg.GetForCurrentPlatform(),
                                                   hint => UpdateProgressHint(hint, browser),
                                                   progress => UpdateProgressBar(progress, browser))
                                               .Select(_ => cfg);
                             }

                             Logger.LogDebug($"Update not required: {cfg.ToJson()}");
                             return cfg.ToObservable();
                         }).StartWith(currentCfg) //check dl
                         .SelectMany((cfg) =>
                         {
                             if (IsRequiredToUpdateReplayCfg(cfg))
                             {
                                 Logger.LogInfo($"Applying cfg");
                                 Logger.LogDebug(cfg.ToJson(), "CFG");
                                 // Applied straight to the static settings; the next comparison in
                                 // IsRequiredToUpdateReplayCfg uses this config as the existing
                                 // one.
                                 ApplyConfigurationToReplayApp(cfg); //directly set the static config
                                 return cfg.ToObservable();
                             }

                             Logger.LogDebug($"Update not required: {cfg.ToJson()}");
                             return cfg.ToObservable();
                         })
                         .FinallyR(() => Logger.LogDebug("finished loop"))
                ;
            // Subscription to doUpdates is put off until Rxn.Then with one second emits, so
            // checks, and the run StartAppWorkflow starts from the first config, begin after that
            // pause.
            return Rxn.Then(TimeSpan.FromSeconds(1))
                      .SelectMany(_ =>
                      {
                          Logger.LogInfo("Checking for updates started");
                          return doUpdates;
                      });
        }


        /// <summary>
        /// Returns false only when a current-platform entry exists and its Version equals the
        /// incoming one under object.Equals: existing 1.2 with incoming 1.2 gives false, and
        /// incoming 1.3 gives true. With no loaded config or no current-platform entry, it returns
        /// true.
        /// </summary>
        public static bool IsRequiredToUpdateReplayApp(ReplayAppConfig arg)
        {
            var existing = ReplayApp.Config?.GetForCurrentPlatform();
            if (existing != null && Equals(arg.GetForCurrentPlatform()?.Version, existing.Version))
            {
                Logger.LogDebug("Already at version");
                return false;
            }

            return true;

        }

        public static bool IsRequiredToUpdateReplayCfg(ReplayAppConfig source)
        {

            // With no current config any incoming config is applied. Otherwise only properties
            // whose names contain "DEBUG", "feature" or "startupurl" are compared, and all other
            // properties are skipped.
            var existing = ReplayApp.Config;
            if (existing == null) return true;
            // Properties are listed from the incoming config's runtime type and read by name from
            // both objects; the first tracked property that differs returns true at once.
            foreach (var p in source.GetType().GetProperties())
            {
                if (!p.Name.BasicallyContains("DEBUG") &&
                    !p.Name.BasicallyContains("feature") &&
                    !p.Name.BasicallyContains("startupurl"))
                    Logger.LogDebug($"Skipping {p.Name}");
                else if (!Equals(existing.GetProperty(p.Name), source.GetProperty(p.Name))) return true;
            }

            if (source.StartupUrl != existing.StartupUrl)
                Logger.LogDebug("Already at version");
            return false;
        }

        /// <summary>
        /// Reports failed installs from the update manager; it yields nothing when
        /// DEBUG_EnableAutoUpdate is false, so that source then adds no configs to
        /// WatchForCfgUpdates.
        /// </summary>
        public static IObservable<string> CheckForFailedUpdates(IReplayBrowser browser, IAppUpdateManager updateMgr)
        {
            if (ReplayApp.DEBUG_EnableAutoUpdate == false) return Rxn.Empty<string>();
            // Blank failed paths are dropped; each remaining one navigates the browser to the
            // local update page and sets its progress and hint on every navigation value.
            return updateMgr.CheckForFailedUpdate()
                            .Where(failedPath => !failedPath.IsNullOrWhiteSpace())
                            .SelectMany(failedPath => browser.NavigateTo("http://localhost:8886/update.html")
                                                             .Do(p =>
                                                             {
                                                                 UpdateProgressBar(0.5f, browser);
                                                                 // The retry link logs "<<retry>>" to the page
                                                                 // console, which WatchForCfgUpdates watches to start
                                                                 // a new update check.
                                                                 UpdateProgressHint(
                                                                     "Automatic update failed. <br> You can retry the install manually<br> via the replay data folder <br> or <a href=\"javascript:console.log(\\'<<retry>>\\');\">retry now<a>",
                                                                     browser);
                                                             }));
        }

        /// <summary>
        /// The hint goes inside a single-quoted JavaScript string literal, so any single quote in
        /// it must be escaped as \', as the retry hint does.
        /// </summary>
        public static void UpdateProgressHint(string hint, IReplayBrowser browser)
        {
            browser.ExecuteScript($"setProgressHint('{hint}');")
                   .CatchAndLogErrors();
        }

        public static void UpdateProgressBar(float progress, IReplayBrowser browser)
        {
            // Formatting with "0.##" in invariant culture gives at most two decimals and a dot
            // separator whatever the OS locale: 0.5f becomes "0.5" and 0.333f becomes "0.33".
            browser.ExecuteScript($"setProgress({(progress.ToString("0.##", CultureInfo.InvariantCulture)).LogInfo("Downloading")});").CatchAndLogErrors();
        }

        /// <summary>
        /// A null config is replaced by a default ReplayAppConfig, so every flag is reset to that
        /// type's defaults instead of being left as it was.
        /// </summary>
        public static void ApplyConfigurationToReplayApp(ReplayAppConfig cfg)
        {
            if (cfg == null)
                cfg = new ReplayAppConfig();

            ReplayApp.FEATURE_DarkMode = cfg.FEATURE_DarkMode;
            ReplayApp.FEATURE_DisableCleanCache = cfg.FEATURE_DisableCleanCache;
            ReplayApp.DEBUG_EnforceJrConnection = cfg.DEBUG_EnforceJrConnection;
            ReplayApp.DEBUG_EnforceOsLockdowns = cfg.DEBUG_EnforceOsLockdowns;
            ReplayApp.DEBUG_EnableDEBUGMODE = cfg.DEBUG_EnableDEBUGMODE;
            ReplayApp.DEBUG_EnableDEBUGLOGGING = cfg.DEBUG_EnableDEBUGLOGGING;
            ReplayApp.DEBUG_EnableVMDetection = cfg.DEBUG_EnableVMDetection;
            ReplayApp.DEBUG_EnableAppInsights = cfg.DEBUG_EnableAppInsights;

            ReplayApp.FEATURE_AdditionalMacOSPermissions = cfg.FEATURE_AdditionalMacOSPermissions;
            ReplayApp.FEATURE_AlwaysClearCache = cfg.FEATURE_AlwaysClearCache;
            ReplayApp.FEATURE_EnableAltTab = cfg.FEATURE_EnableAltTab;
            ReplayApp.FEATURE_WinLockdownEscapeProtection = cfg.FEATURE_WinLockdownEscapeProtection;
            ReplayApp.FEATURE_DisablePowerOptionsViaRegistry = cfg.FEATURE_DisablePowerOptionsViaRegistry;
            ReplayApp.FEATURE_BlockProhibitedAppFailures = cfg.FEATURE_BlockProhibitedAppFailures;
            ReplayApp.FEATURE_EnableCtrlO = cfg.FEATURE_EnableCtrlO;
            ReplayApp.FEATURE_EnableExportStudentResponse = cfg.FEATURE_EnableExportStudentResponse;
            ReplayApp.FEATURE_EnableImportProfile = cfg.FEATURE_EnableImportProfile;
            ReplayApp.FEATURE_EnableExportProfile = cfg.FEATURE_EnableExportProfile;
            ReplayApp.FEATURE_HardwareBackButtonProtection = cfg.FEATURE_HardwareBackButtonProtection;
            ReplayApp.DEBUG_EnableAutoUpdate = cfg.DEBUG_EnableAutoUpdate;

            ReplayApp.FEATURE_ProcessReaper = cfg.FEATURE_ProcessReaper;
            ReplayApp.FEATURE_WindowsRecallLockdown = cfg.FEATURE_WindowsRecallLockdown;

            ReplayApp.FEATURE_NetworkMonitorShowRefresh = cfg.FEATURE_NetworkMonitorShowRefresh;
            ReplayApp.FEATURE_NetworkMonitorAutoRetry = cfg.FEATURE_NetworkMonitorAutoRetry;
            ReplayApp.FEATURE_NetworkMonitorShowRetry = cfg.FEATURE_NetworkMonitorShowRetry;
            ReplayApp.FEATURE_NetworkMonitorShowRetryQueue = cfg.FEATURE_NetworkMonitorShowRetryQueue;

            ReplayApp.FEATURE_EnablePwaKiosk = cfg.FEATURE_EnablePwaKiosk;
            ReplayApp.FEATURE_EnableAppVersionBek = cfg.FEATURE_EnableAppVersionBek;
            // The SSDP search address is stored on a static outside ReplayApp, so it changes for
            // every later RssdpFactory user as well.
            SelmeNex.Resources.Scripts.Services.Application.Remote.RssdpFactory.SearchAddress = cfg.SsdpSearchAddress;
            // Config is assigned after all the flags, so IsRequiredToUpdateReplayApp and
            // IsRequiredToUpdateReplayCfg see the new config only once every flag has been copied.
            ReplayApp.Config = cfg;
        }

        /// <summary>
        /// Runs the stages in order: splash startup, cleanCacheManager.OnStartupComplete, the
        /// browser until it reports an exit reason, Shutdown, then OnShutdownComplete. An error
        /// from any stage is handed to ShowErrorAndShutdownBrowser, which tears everything down and
        /// rethrows it.
        /// </summary>
        public static IObservable<ExitType> RunReplay(IAppModuleWorkflow appModuleWorkflow, IAppModule[] modules, IReplayUIFactory uiFactory, ICleanCacheManager cleanCacheManager, IReplayAppConfigManager appConfigManager, IAppPreCleaner[] preCleaners, List<IDisposable> resources, IStartupAction[] startupActions, bool wasRestarted, bool wasReset, string[] args, IReplayApp replay, IContainer container, IReplayAppConsts replayConsts, IRemoteClientConfigManager remoteConfigManager, IReplayUIDialogFactory dialogs)
        {
            Logger.LogDebug("need to fix by cfg", "WARN");
            // Only this assignment sets it, so each value the sequence emits is ExitType.None; the
            // browser's exit reason reaches only Shutdown and the logs.
            ExitType replayExitCode = ExitType.None;
            Logger.LogDebug($"lockdowns on: {ReplayApp.DEBUG_EnforceOsLockdowns}");
            Logger.LogDebug($"bypass clean: {ReplayApp.FEATURE_DisableCleanCache}");
            Logger.LogDebug($"debug mode: {ReplayApp.DEBUG_EnableDEBUGMODE}");
            Logger.LogDebug($"debug logging: {ReplayApp.DEBUG_EnableDEBUGLOGGING}");
            Logger.LogDebug($"enforce JR: {ReplayApp.DEBUG_EnforceJrConnection}");
            Logger.LogDebug($"vm detection on: {ReplayApp.DEBUG_EnableVMDetection}");
            Logger.LogInfo($"alt tab on: {ReplayApp.FEATURE_EnableAltTab}");
            Logger.LogInfo($"win Escape: {ReplayApp.FEATURE_WinLockdownEscapeProtection}");

            //clean, init each module, show browser, tear down each module, clean bare minimum
            return Rxn.DfrCreate(() =>
            {
                Logger.LogDebug("called init");

                return ShowSplashScreen(moduleWorkflow: appModuleWorkflow,
                                            modules: modules,
                                            uiFactory: uiFactory,
                                            cleanCacheManager: cleanCacheManager,
                                            appConfigManager: appConfigManager,
                                            cleaners: preCleaners,
                                            resources: resources,
                                            startupActions: startupActions,
                                            wasRestarted: wasRestarted,
                                            wasReset: wasReset,
                                            args: args)
                                        .Do(_ =>
                                        {
                                            // Called when the splash sequence emits, before the
                                            // browser is shown.
                                            cleanCacheManager.OnStartupComplete();
                                        })
                                        .SelectMany(started =>
                                        {
                                            Logger.LogDebug("Showing browser");

                                            // The browser is resolved from the container only at
                                            // this point, after modules have loaded.
                                            return ShowBrowser(replay,
                                                               container.Resolve<IReplayBrowser>(),
                                                               uiFactory,
                                                               replayConsts,
                                                               appModuleWorkflow,
                                                               remoteConfigManager);
                                        }).SelectMany(exitReason =>
                                        {
                                            Logger.LogDebug("Shutting down browser");
                                            // The exit reason selects the restart, save and reset
                                            // flags of the final unload, and the resources list is
                                            // handed over as one disposable that Unload can
                                            // dispose.
                                            return Shutdown(exitReason,
                                                            appModuleWorkflow,
                                                            uiFactory,
                                                            replay,
                                                            container.Resolve<IAppPostCleaner[]>(),
                                                            resources.ToDisposable(),
                                                            container.Resolve<ILockedDownBrowserService>());
                                        })
                                        .Do(_ =>
                                        {
                                            cleanCacheManager.OnShutdownComplete();
                                        })// indicate shutdown before exiting
                                        .Catch<Unit, Exception>(
                                         e => ShowErrorAndShutdownBrowser(e,
                                                                          dialogs,
                                                                          appModuleWorkflow,
                                                                          container.Resolve<IReplayBrowser>(),
                                                                          resources,
                                                                          container))
                                        .Select(a =>
                                        {
                                            Logger.LogDebug($"Replay exiting with {a}");
                                            return replayExitCode;
                                        })
                                        .FinallyR(() => Logger.LogDebug("Replay Workflow finished"));
            });
        }

        /// <summary>
        /// Shows the browser form at a chosen startup URL and returns the first exit reason from
        /// either the form or the browser's OnClosed. While it is open, the restart hook is
        /// redirected to close the browser, and the earlier hook is restored when the exit reason
        /// arrives.
        /// </summary>
        public static IObservable<ExitType> ShowBrowser(IReplayApp replay,
                                                        IReplayBrowser browser,
                                                        IReplayUIFactory uiFactory,
                                                        IReplayAppConsts replayConsts,
                                                        IAppModuleWorkflow appModuleWorkflow,
                                                        IRemoteClientConfigManager remoteCfgManager)
        {
            return Rxn.DfrCreate(() =>
            {
                Logger.LogDebug("Starting...", "Workflow");


                // Saved so it can be restored when the browser reports its exit reason.
                var existingOverride = ReplayApp.OnRestartAppOverride;

                // A restart request during the session closes the browser with Reset or Normal, so
                // the exit reason then drives Shutdown's unload flags.
                ReplayApp.OnRestartAppOverride = (shouldReset) =>
                {
                    Logger.LogDebug("Gracefully exiting BrowserWorkflow");
                    browser.Close(shouldReset ? ExitType.Reset : ExitType.Normal);
                };
                string startup;
                if (ReplayApp.LaunchedWith != null)
                {
                    Logger.LogDebug("a. Launch from link", "Workflow");
                    startup =
                        "https://" +
                        ReplayApp.LaunchedWith.StartUrl.Replace("https://", "")
                                 .Replace("http://", "")
                                 .Replace("//", "/");
                }
                else if (ReplayApp.Config != null && !ReplayApp.Config.StartupUrl.IsNullOrWhitespace())
                {
                    Logger.LogDebug("b. Launch from config", "Workflow");
                    startup = ReplayApp.Config.StartupUrl;
                }
                else
                {
                    Logger.LogDebug("c. Load index page", "Workflow");
                    // A paired client opens the index on the discovery page; a non-empty brand
                    // startup URL then overrides either choice.
                    startup = remoteCfgManager.Get().IsParied ? $"{replayConsts.IndexHtml}?pages=discovery" : replayConsts.IndexHtml;

                    if (!Brand.StartupUrl(replayConsts).IsNullOrWhiteSpace())
                    {
                        startup = Brand.StartupUrl(replayConsts);
                    }

                    // Scheme and any leading or trailing '/' are stripped;
                    // AltDirectorySeparatorChar is '/' on every platform, so hostName is a bare
                    // host name and path has no outer slashes.
                    var hostName = "https://testcenter.example/".Replace("http://", "").Replace("https://", "").Trim(Path.AltDirectorySeparatorChar);
                    var path = "testplayer2/testplayer/home".Trim(Path.AltDirectorySeparatorChar);

                    // The plain index page opens on its server page for the default test center.
                    if (startup == replayConsts.IndexHtml)
                        startup = $"{replayConsts.IndexHtml}?pages=server&startUrl={hostName}&startPath={path}";
                }

                return uiFactory.ShowBrowserForm((startup + (startup.Contains("?") ? "&" : "?") + "isReplay").LogDebug("StartupURL"))
                                .Merge(browser.OnClosed)
                                .FirstAsync()
                                .Do(exitReason =>
                                {
                                    ReplayApp.OnRestartAppOverride = existingOverride;
                                    Logger.LogDebug("Browser closed");
                                })
                                .Catch<ExitType, Exception>(e =>
                                {
                                    Logger.LogError("Browser failed!", e);
                                    return ExitType.Normal.ToObservable();
                                });
            });
        }

        /// <summary>
        /// Drives the splash window through sequential stages: the init step, one step per startup
        /// action, one per selected pre-cleaner, module loading, then a completion step.
        /// LastOrDefaultAsync between stages waits for the whole stage and still emits when the
        /// stage is empty, so no startup actions still leads on to cleaning.
        /// </summary>
        private static IObservable<Unit> ShowSplashScreen(IAppModuleWorkflow moduleWorkflow,
                                                          IAppModule[] modules,
                                                          IReplayUIFactory uiFactory,
                                                          ICleanCacheManager cleanCacheManager,
                                                          IReplayAppConfigManager appConfigManager,
                                                          IAppPreCleaner[] cleaners,
                                                          List<IDisposable> resources,
                                                          IStartupAction[] startupActions,
                                                          bool wasRestarted,
                                                          bool wasReset,
                                                          string[] args)
        {

            Logger.LogDebug("Showing splash screen");

            // Computed once before the splash opens, and the same value goes to every pre-cleaner
            // and to module loading.
            var shouldCleanCurrent = cleanCacheManager.ShouldCleanCurrentProfileOnBeforeStartup();

            return uiFactory.ShowSplashScreen(sw =>
            {
                sw.SetVersion(Logger.LogInfo(ReplayApp.Version));
                return
                    sw.ShowInitStep("Initializing…")
                      .SelectMany(_ => Rxn.SelectMany<Unit, IStartupAction>(startupActions,
                                                                            action => sw.ShowInitStep(action.Title,
                                                                                                      action.FaileMessage,
                                                                                                      action.OnStart)))
                      .LastOrDefaultAsync()
                      .Select(_ =>
                      {
                          // Cleaners run only when clean cache is not disabled and the app config
                          // asks for it; otherwise the empty array makes the cleaning stage a
                          // no-op.
                          var shouldClean = appConfigManager.Get().ShouldClean;
                          if (ReplayApp.FEATURE_DisableCleanCache == false && shouldClean)
                              return cleaners;
                          return new IAppPreCleaner[0];
                      })
                      .SelectMany(cs => Rxn.SelectMany<Unit, IAppPreCleaner>(cs,
                                                                             cleaner => sw.ShowInitStep("Cleaning…",
                                                                                                        "Unable to clean",
                                                                                                        Rxn.DfrCreate(() => cleaner.PreClean(wasRestarted, wasReset, shouldCleanCurrent)))))
                      .LastOrDefaultAsync()
                      .SelectMany(_ => sw.ShowInitStep("Loading modules", "Failed to load modules",
                                                       moduleWorkflow.Load(modules,
                                                                           msg => sw.ShowInitStep(msg),
                                                                           wasRestarted,
                                                                           shouldCleanCurrent,
                                                                           args)
                                                                     .Select(r => r.DisposedBy(resources))
                                                                     .Select(r => default(Unit))))
                      .LastOrDefaultAsync()
                      .Do(_ =>
                          sw.ShowInitStep("Initialization completed.",
                                          delay: TimeSpan.FromSeconds(.5)
                                         )
                      );
            });
        }

        /// <summary>
        /// Runs three shutdown-screen steps joined with Concat, so each starts after the previous
        /// completes: release the lockdown, unload the modules tied to the browser, then the full
        /// unload. A one-second wait follows, and any error is logged and replaced by a single Unit
        /// so the caller still reaches OnShutdownComplete.
        /// </summary>
        private static IObservable<Unit> Shutdown(ExitType exitReason,
                                                  IAppModuleWorkflow appModuleWorkflow,
                                                  IReplayUIFactory uiFactory,
                                                  IReplayApp replay,
                                                  IAppPostCleaner[] cleaners,
                                                  IDisposable resources,
                                                  ILockedDownBrowserService lockdowns)
        {
            return
                 Rxn.DfrCreate(() =>
                 {
                     Logger.LogDebug("Running browser close actions");

                     return uiFactory.ShowShutdownScreen(s =>
                     {
                         return s.ShowDisposeStep("Unlocking...",
                                                      "Could not unlock gracefully",
                                                      Rxn.Create(() =>
                                                      {
                                                          // Setting a LockDownStatus built with false comes
                                                          // first, before any module unloads.
                                                          lockdowns.SetStatus(new LockDownStatus(false));
                                                      }))
                                 .Concat(s.ShowDisposeStep("Closing...",
                                                           "Could not shut down gracefully",
                                                           appModuleWorkflow.UnloadOnBrowserClose()))
                                 .Concat(s.ShowDisposeStep("Shutting down...",
                                                           "Could not shut down gracefully",
                                                           appModuleWorkflow.Unload(replay,
                                                                                    cleaners,
                                    /* clean restart makes resetting not make sense */
                                                                                        restarted: exitReason == ExitType.Restart,
                                                                                        saving: exitReason == ExitType.Save,
                                                                                        resetting: exitReason == ExitType.Reset,
                                                                                        resources.Dispose)))

                                 .LastOrDefaultAsync()//this it to join all
                                 .SelectMany(
                                                 _ => Rxn.Then(TimeSpan.FromSeconds(1)).Select(__ => default(Unit))
                                             );
                     });
                 })
                 .Catch<Unit, Exception>(e =>
                 {
                     Logger.LogError("While shutting down", e);
                     Logger.LogInfo("Forecfully exiting due to error condition");
                     // Ends with a single Unit instead of an error, and LastAsync passes on only
                     // the final value.
                     return default(Unit).ToObservable();
                 }).LastAsync();
        }

        /// <summary>
        /// Error teardown: unloads modules tied to the browser, disposes the browser resolved from
        /// the container and every tracked resource, and shows an alert with the message unless the
        /// error is a ReplayNotCleanedException. It then unloads again, disposes the container and
        /// rethrows the original exception.
        /// </summary>
        private static IObservable<Unit> ShowErrorAndShutdownBrowser(Exception e,
                                                                     IReplayUIDialogFactory dialogs,
                                                                     IAppModuleWorkflow appModuleWorkflow,
                                                                     IReplayBrowser browser,
                                                                     List<IDisposable> resources,
                                                                     IContainer container)
        {
            Logger.LogError("Unloading replay on error ", e);
            return appModuleWorkflow.UnloadOnBrowserClose()
                                    .SelectMany(_ =>
                                    {
                                        // The browser is taken from the container here, so it is
                                        // disposed before the container itself.
                                        container.Resolve<IReplayBrowser>().Dispose();
                                        resources.DisposeAll();
                                        // A ReplayNotCleanedException skips the alert; other
                                        // errors wait for the alert before teardown continues.
                                        if (e is ReplayNotCleanedException)
                                            return default(Unit).ToObservable();
                                        else
                                            return dialogs.ShowAlert(e.Message, "Error");
                                    })
                                    .SelectMany(_ =>
                                    {
                                        Logger.LogDebug("Disposing of container during error");

                                        return appModuleWorkflow.UnloadOnBrowserClose()
                                                                .SelectMany(__ =>
                                                                {
                                                                    // The container is disposed last, after every step
                                                                    // that still resolves services from it, and the
                                                                    // original error is then rethrown so the outer
                                                                    // workflow ends with it.
                                                                    container.Dispose();
                                                                    return Observable.Throw<Unit>(e);
                                                                });
                                    });
        }
    }
}
