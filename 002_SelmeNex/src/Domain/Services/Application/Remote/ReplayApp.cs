/*
 * Pairs this client with a remote host, downloads or reuses a test package, imports it into the
 * profile and drives the embedded browser through the test player's prepare pages, then records
 * what it was prepared with in the remote config. PrepareWith runs the chain FetchFromUrlOrDisk,
 * profile Import, web preparation and BackupTestPackage, and writes StartUrl, StartupPath and
 * PreparedWith at the end. Clean, UnPair and RemoveBackupPackage clear those same three fields.
 * Clean restores by replaying PrepareWith on the saved backup. Static members hold process-wide
 * switches, platform details and the browser factory, which the static LaunchedWith setter uses
 * once an instance has been constructed. Restart relaunches the process with rewritten arguments.
 */
using SelmeNex.App;
using SelmeNex.App.Helpers;
using SelmeNex.App.Remote;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Reactive;
using SelmeNex.Domain.Services.Application.Helpers;
using SelmeNex.Domain.Services.Browser;
using Rxns;
using Autofac;

namespace SelmeNex.Domain.Services.Application.Remote
{
	public class ReplayApp : IReplayApp
	{

        /// <summary>
        /// Process-wide switches shared by static and instance code; within this class only
        /// FEATURE_DisableCleanCache is read, where it forces ShouldClean off in PrepareWith.
        /// </summary>
        public static bool FEATURE_DisableCleanCache = false;
        public static bool DEBUG_EnforceJrConnection = false;
        public static bool DEBUG_EnforceOsLockdowns = false;
        public static bool DEBUG_EnableDEBUGMODE = true;
        public static bool DEBUG_EnableDEBUGLOGGING = true;
        public static bool DEBUG_EnableVMDetection = false;
        public static bool DEBUG_EnableNETWORKLOGGING = false;
        public static bool DEBUG_EnableAppInsights = true;
        public static bool DEBUG_EnableAutoUpdate = false;
        public static bool FEATURE_DarkMode = false;
        public static bool FEATURE_AdditionalMacOSPermissions = false;
        public static bool FEATURE_EnableExportProfile = false;
        public static bool FEATURE_EnableImportProfile = false;
        public static bool FEATURE_EnableExportStudentResponse = false;
        public static bool FEATURE_EnableAltTab = false;
        public static bool FEATURE_DisablePowerOptionsViaRegistry = true;
        public static bool FEATURE_AlwaysClearCache = false;
        public static bool FEATURE_BlockProhibitedAppFailures = true;
        public static bool FEATURE_WinLockdownEscapeProtection = false;
        public static bool FEATURE_EnableCtrlO = false;
        public static bool FEATURE_ProcessReaper = false;
        public static bool FEATURE_HardwareBackButtonProtection = false;
        public static bool FEATURE_WindowsRecallLockdown = true;
        public static bool FEATURE_NetworkMonitorShowRefresh = true;
        public static bool FEATURE_NetworkMonitorShowRetry = true;
        public static bool FEATURE_NetworkMonitorShowRetryQueue = false;
        public static bool FEATURE_NetworkMonitorAutoRetry = true;
        public static bool FEATURE_EnablePwaKiosk = false;
        public static bool FEATURE_EnableAppVersionBek = false;
		
		
        /// <summary>
        /// Restart uses this as the executable to relaunch; on PWA there is no host process, so the
        /// literal "PWA" is returned instead of a module path.
        /// </summary>
        public static string OsPath => Platform != ReplayPlatform.PWA ? Process.GetCurrentProcess().MainModule?.FileName : "PWA";

        public string AppWorkingDirectory => _consts.AppWorkingDirectory;
        public string AppProfileDirectory => _consts.AppProfileDirectory;
        public string BackupPackageFilename => _consts.BackupPackageFilename;
        /// <summary>
        /// Every ".zip" in the name becomes ".json", e.g. "backup.zip" gives "backup.json";
        /// BackupTestPackage writes the package descriptor to this path.
        /// </summary>
        public string BackupPackageCfg => BackupPackageFilename.Replace(".zip", ".json");
        public string AppPrepationDirectory => _consts.AppPreparationDirectory;

        public static string MachineName { get; set; } = System.Environment.MachineName;

        public static readonly string Version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>().Version;
        public static readonly string BekPiece = "";
        public static ReplayPlatform Platform { get; set; }
        public static string ProcessName { get; set; }
        /// <summary>
        /// When set, Restart hands the reset flag to this action and does nothing else, not even
        /// the already-restarting check.
        /// </summary>
        public static Action<bool> OnRestartAppOverride { get; set; }
        /// <summary>
        /// Replaceable exit action; by default it ends the process with exit code 0.
        /// </summary>
        public static Action Exit = () => Environment.Exit(0);

        /// <summary>
        /// Set by the first Restart on this instance and never cleared, so later calls on the same
        /// instance only log.
        /// </summary>
        private bool _alreadyRestarting;
        private MethodBase _methodBase;

        /// <summary>
        /// Holds only the most recent channel passed to SetupRemoteChannel, and replays it to
        /// anyone who subscribes later.
        /// </summary>
        private readonly ReplaySubject<IEventService> _remoteMessages =
			new ReplaySubject<IEventService>(1);
        private readonly IProfileManager _profile;
        private readonly IAppUrlHandler[] _urlHandlers;
		private readonly IRemoteConfig _cfg;
        private readonly HttpClient _http;
        private readonly ILockedDownBrowserService _lockedDownBrowserService;
        private readonly IReplayAppConfigManager _replayCfgManager;
        private readonly IRemoteClientConfigManager _remoteCfgManager;
        private readonly IReplayAppConsts _consts;
        private readonly IOsServices _osServices;
        private readonly IRenbeNexClient _jrClient;
        /// <summary>
        /// Static but assigned in every constructor, so the static LaunchedWith setter uses the
        /// factory of the most recently built instance, and does nothing while it is still null.
        /// </summary>
        private static Func<IReplayBrowser> _browser;
        private readonly JSFixZoomHack _zoomHack;
        private static ReplayLaunchLink _launchedWith;

        /// <summary>
        /// Runs once before first use of the type, applying a fresh ReplayAppConfig through the
        /// workflow helper.
        /// </summary>
        static ReplayApp()
        {
            ReplayAppWorkflow.ApplyConfigurationToReplayApp(new ReplayAppConfig());
        }

        public ReplayApp(
			IProfileManager profile,
			IAppUrlHandler[] urlhandlers,
            HttpClient http,
            ILockedDownBrowserService lockedDownBrowserService,
            IReplayAppConfigManager replayCfgManager,
            IRemoteClientConfigManager remoteCfgManager,
            IReplayAppConsts consts,
			IOsServices osServices,
			IRenbeNexClient jrClient,
			Func<IReplayBrowser> browser,
            JSFixZoomHack zoomHack)
		{
			_profile = profile;
			_urlHandlers = urlhandlers;
			// Read once here; downloads take RemoteUrl from this value, whereas the PreparedWith
			// checks in PrepareWith call Get() again each time.
			_cfg = remoteCfgManager.Get();
			_http = http;
            _lockedDownBrowserService = lockedDownBrowserService;
            _replayCfgManager = replayCfgManager;
            _remoteCfgManager = remoteCfgManager;
            _consts = consts;
			_osServices = osServices;
			_jrClient = jrClient;
			_browser = browser;
            _zoomHack = zoomHack;
        }

		/// <summary>
		/// Maps the runtime PlatformID; any value other than Win32NT, MacOSX or Unix is reported as
		/// Android.
		/// </summary>
		public static ReplayPlatform DetectPlatform()
		{
			var platform = Environment.OSVersion.Platform;
			if (platform == PlatformID.Win32NT)
			{
				return ReplayPlatform.Windows;
			}

			if (platform == PlatformID.MacOSX)
			{
				return ReplayPlatform.MacOS;
			}

			if (platform == PlatformID.Unix)
			{
				return ReplayPlatform.Linux;
			}

			return ReplayPlatform.Android;
		}

        /// <summary>
        /// Completes with true once the package is imported and recorded, or errors; a blank
        /// TestPackageUrl fails at once without touching config.
        /// </summary>
        public IObservable<bool> PrepareWith(TestPackage package,
			CancellationToken cancel,
            bool bypassTestpacakgeRestoreHack = false)
        {
			if (package.TestPackageUrl.IsNullOrWhiteSpace())
                return Observable.Throw<bool>(new Exception("Remote has not sent a Test Package Url"));

			// Has to go to the onetimecode url for login in the replayclient, therefore its needed to preparar the replaypackage
			var prepareWebpackageIf = new Func<CancellationToken, IObservable<Unit>>(c => Rxn.Create<Unit>(() =>
            {
				if (bypassTestpacakgeRestoreHack)
				{
					$"Bypassing package restore on WebPackage platform".LogDebug();
					return Unit.Default.ToObservable();
				}

				// On the first console line containing "JS Error", waits 4 seconds and then
				// errors. This lets the ready message win if it arrives in that window.
				var tstplayerPrepareErrorDetector = _browser().Console
					.FirstAsync(w => w.Contains("JS Error"))
					.Select(_ => Unit.Default)
					.Delay(TimeSpan.FromSeconds(4))
					.SelectMany(_ => Observable.Throw<Unit>(new Exception("Failed to prepare due to JS error")));


				var tp2IsReadyDetector = _browser().Console
					.FirstAsync(w => w.Contains("TestPlayer is ready!"))
					.Select(_ => Unit.Default);

				// The step saves the page zoom, then navigates. Merge with FirstAsync continues on
				// whichever comes first: ready, the delayed JS error, or cancellation of the
				// token. The error callback only logs a retry message.
				return Rxn.MakeReliable(() =>
				{
					return _zoomHack.SaveZoomSettingOfPage()
						.SelectMany(_ => _browser().NavigateTo("http://localhost:8886/testplayer2/testplayer/home?prepareReplay&isReplay"))
						.SelectMany(_ => Observable.Merge(tp2IsReadyDetector, tstplayerPrepareErrorDetector, c.WaitHandle.ToTask().ToObservable()).FirstAsync())
						.SelectMany(_ => _browser().NavigateTo("http://localhost:8886/testplayer2/auth/onetimecode?prerequisitePageViewed=false&prepareReplay&isReplay")
						.Select(__ => Unit.Default));
				}, e =>
				{
					"Failed to prepare testplayer, retrying".LogDebug();
				});

            }));


            // The body reports through the observer o directly, with OnNext(true) and OnCompleted
            // on success and OnError on failure, while the observables it returns carry the work.
            return Rxn.DfrCreate<bool>(o =>
            {
                // Shortcut when the stored PreparedWith equals this package's Id: no download or
                // import, only a GET with the device id appended as downloadedBy, then the web
                // step. For example, stored "42" with Id "42" takes this path, and a stored null
                // never does.
                if (!_remoteCfgManager.Get().PreparedWith.IsNullOrWhiteSpace() && package.Id == _remoteCfgManager.Get().PreparedWith)
				{
					$"Already prepared with package".LogInfo(package.Id);
					return Rxn.Create(() => _http.GetAsync((_cfg.RemoteUrl.TrimEnd('/') + package.TestPackageUrl + "?downloadedBy=" + _replayCfgManager.Get().DeviceId).LogDebug(), cancel))
						.SelectMany(a => prepareWebpackageIf(cancel))
						.Do(a =>
						{
							o.OnNext(true);
							o.OnCompleted();
						})
						.Until(o.OnError);
                }

                // Clears the prepared markers before importing, so a run that fails part way
                // leaves nothing claiming the package is prepared.
                _remoteCfgManager.Modify(cfg =>
                {
                    cfg.StartUrl = null;
                    cfg.StartupPath = null;
					cfg.PreparedWith = null;
                });

                _browser().Address.Value();

                // Yields a file path, either the package path as given or a freshly downloaded
                // temp file. The temp path is carried alongside the import result so it can be
                // backed up and deleted later.
                return FetchFromUrlOrDisk(package.TestPackageUrl)
                    .SelectMany(tempFile =>
                    {
                        $"Extracting testpackage".LogInfo(_cfg.RemoteUrl);
                        return _profile
                            .Import(tempFile, cancel)
							.Select(resultPath => new { cachePath = resultPath, tempFile });
                    })
                    .SelectMany(result => {
                        return prepareWebpackageIf(cancel)
                            .Select(_ => result);
                    })
                    .SelectMany(result =>
                    {
                        // Checked after import and the browser step but before any backup or
                        // config write, so a cancelled run reaches OnError without recording
                        // anything.
                        cancel.ThrowIfCancellationRequested();

                        $"Import finished to {result.cachePath}".LogInfo(_cfg.RemoteUrl);

                        // The backup is taken before the temp file is removed. Only URLs starting
                        // with /replaybasepackage were downloaded to a temp file; any other path
                        // is used in place and kept.
                        BackupTestPackage(package, result.tempFile);
                        if (!IsLocalTestPackage(package.TestPackageUrl))
                        {
                            File.Delete(result.tempFile);
                        }

                        // These values are what the shortcut above compares against on the next
                        // call, and where the app starts after preparation.
                        _remoteCfgManager.Modify(cfg =>
                        {
                            cfg.StartupPath = "/testplayer2/auth/onetimecode?prerequisitePageViewed=false&prepareReplay&isReplay";
							cfg.StartUrl = "http://localhost:8886";
							cfg.PreparedWith = package.Id;
                        });
                        _replayCfgManager.Modify(cfg =>
                        {
                            // True only when the package asks for cleaning and the disable flag is
                            // off; for example, flag false and ShouldClean true gives true.
                            cfg.ShouldClean = !FEATURE_DisableCleanCache && package.ShouldClean;
                        });

                        o.OnNext(true);
                        o.OnCompleted();

                        return true.ToObservable();
                    })
                    .Until(e =>
                    {
                        $"Failed to import".LogError(e);
                        o.OnError(e);
                    });
            })
            .Select(wasSuccessful =>
			{
				package.ReportProgress(wasSuccessful ? $"Prepared with {package.StartUrl}".LogInfo() : $"Failed to prepare".LogError());

				return wasSuccessful;
			});
        }

        /// <summary>
        /// True for every URL except those starting with "/replaybasepackage", compared
        /// case-insensitively. So "/ReplayBasePackage/a.zip" is downloaded, while the backup file
        /// path written by BackupTestPackage is reused from disk.
        /// </summary>
        private bool IsLocalTestPackage(string packageUrl)
        {
            return !packageUrl.StartsWith("/replaybasepackage", StringComparison.InvariantCultureIgnoreCase);
        }

        private IObservable<string> FetchFromUrlOrDisk(string packageTestPackageUrl)
        {
            var cancellationTokenSource = new CancellationTokenSource();

            // Such paths are handed back unchanged, with no download and no pairing check.
            if (IsLocalTestPackage(packageTestPackageUrl))
            {   
                return Observable.Return(packageTestPackageUrl);
            }
			// Deletes the old backup and its descriptor before downloading. Until a new backup is
			// written, GetBackupTestPackage returns null and Clean has nothing to restore.
			RemoveBackupPackage();


			if (_cfg.RemoteUrl.IsNullOrWhiteSpace())
                return Observable.Throw<string>(new Exception("Connect to remote and pair before preparing"));
	        var workingDirectory = GetOrCreateWorkingDir(AppPrepationDirectory);
	        // Temp file with a GUID name in the preparation directory, which Clean empties.
	        var tempFile = Path.Combine(workingDirectory, Guid.NewGuid().ToString());
	        // Joins with exactly one slash, so a remote ending in "/" and a path starting with "/"
	        // do not produce "//".
	        var packageUrl = string.Join("/", _cfg.RemoteUrl.TrimEnd('/'), packageTestPackageUrl.TrimStart('/'));

	        $"Downloading testpackage from {packageUrl} to {tempFile}".LogInfo(_cfg.RemoteUrl);
	        return _http.SaveAs(packageUrl, tempFile, null, cancellationTokenSource.Token, default)
                .ToObservable()
                .Do(_ =>
                {
                    // After the file is saved, sends a further GET carrying downloadedBy and the
                    // device id; the chain goes on to the temp path without waiting for that
                    // request.
                    _http.GetAsync(packageUrl + "?downloadedBy=" + _replayCfgManager.Get().DeviceId);
                    
                })
		        .Select(_ => tempFile);
        }

        /// <summary>
        /// Combines the segments and creates the directory if it does not exist.
        /// </summary>
        private string GetOrCreateWorkingDir(params string[] folders)
        {
            var workingDirectory = Path.Combine(folders);
            Directory.CreateDirectory(workingDirectory);
            return workingDirectory;
        }

        /// <summary>
        /// The last handler with a non-blank StartupUrl wins. For example, handlers giving "a", ""
        /// and "b" return "b", and no handlers return an empty string.
        /// </summary>
        public string StartupUrl()
        {
            var startUrl = string.Empty;

            foreach (var handler in _urlHandlers)
            {
                if (!handler.StartupUrl.IsNullOrWhiteSpace())
                    startUrl = handler.StartupUrl;
            }

            return startUrl;
        }

        public void SetupRemoteChannel(IEventService remoteEvents)
        {
			_remoteMessages.OnNext(remoteEvents);
		}

        /// <summary>
        /// Clears pairing and prepared state, deletes the backup, then returns the browser's
        /// navigation to the startup URL.
        /// </summary>
        public IObservable<string> UnPair()
        {
            
            // Captures the current method so the config callback can log its name;
            // SetupAsBackupRemote uses the same field.
            _methodBase = new System.Diagnostics.StackFrame().GetMethod();
            _remoteCfgManager.Modify(cfg =>
            {
                cfg.IsParied = false;
                cfg.LastPairedDate = null;
                cfg.RemoteUrl = null;
                cfg.SecondaryRemoteUrl = null;
                cfg.PreparedWith = null;
                _methodBase.Name.LogDebug("Function Name");
                $"\"{cfg.SecondaryRemoteUrl}\"".LogDebug("Secondary Remote Url");

            });
            RemoveBackupPackage();
            return _browser().NavigateTo(StartupUrl());
        }

        /// <summary>
        /// Deferred: nothing is reset until subscription. It clears the prepared markers and
        /// empties the preparation directory. It then optionally re-prepares from the backup, whose
        /// path counts as local, so it is imported from disk. Because it already is the backup
        /// file, BackupTestPackage does not copy it again.
        /// </summary>
        public IObservable<Unit> Clean(bool restoreBackupOnClean = true)
        {
            return Rxn.Create(() =>
            {
                $"Cleaning".LogInfo(this);
                _remoteCfgManager.Modify(cfg =>
                {
                    cfg.PreparedWith = null;
                    cfg.StartUrl = null;
                    cfg.StartupPath = null;
                });

                Cleaner.CleanDirectory(AppPrepationDirectory);

                if (restoreBackupOnClean)
                {
                    "Restoring base package".LogDebug(this);
                    var backup = GetBackupTestPackage();
                    if (backup != null)
                    {
                        return PrepareWith(backup, CancellationToken.None, true).Do(_ => "Restored".LogDebug(this)).Select(_ => Unit.Default);
                    }
                    "No base package found to restore".LogDebug(this);
                    return Unit.Default.ToObservable();
                }
				else
				{
                    "Not restoring base package".LogDebug(this);
                    return Unit.Default.ToObservable();
                }

            });
        }

		/// <summary>
		/// Ignores a null URL or one equal to the current non-blank RemoteUrl, so repeated pairing
		/// keeps the original LastPairedDate.
		/// </summary>
		public void Pair(string remoteUrl)
		{
			_remoteCfgManager.Modify(
				cfg =>
				{
					if ((!cfg.RemoteUrl.IsNullOrWhiteSpace() && remoteUrl == cfg.RemoteUrl) || remoteUrl == null) return;

					cfg.IsParied = true;
					cfg.LastPairedDate = DateTime.Now;
					cfg.RemoteUrl = remoteUrl;
				});
		}

		/// <summary>
		/// Unlock=true sets the status to not locked. Both outcomes are acknowledged on the
		/// message, and a failure is then rethrown after its error ack.
		/// </summary>
		public Task<bool> LockDownBrowser(LockDownBrowserMsg msg)
		{
            try
            {
                _lockedDownBrowserService.SetStatus(new LockDownStatus(!msg.Unlock));
                msg.Ack($"Lock Down: success (unlock: {msg.Unlock})".LogDebug());
				
				return Task.FromResult(true);
            }
            catch (Exception e)
            {
                msg.Ack($"Lock Down: error ({e.Message})");
                throw;
            }
		}

        /// <summary>
        /// A promoted secondary makes this host the primary and clears the secondary address.
        /// Otherwise the supplied IP, possibly blank, is stored as secondary. The IP is only
        /// published as a candidate address when it is non-blank.
        /// </summary>
        public Task<bool> SetupAsBackupRemote(SecondaryRemoteInfoMsg backupDevice, string host)
        {
            _methodBase = new System.Diagnostics.StackFrame().GetMethod();

            _remoteCfgManager.Modify(cfg =>
                {
                    if (backupDevice.IsPromoted)
                    {
                        cfg.RemoteUrl = host;
                        cfg.SecondaryRemoteUrl = null;
                        _methodBase.Name.LogDebug("Function Name");
                        $"\"{cfg.SecondaryRemoteUrl}\"".LogDebug("Secondary Remote Url");
                    }
                    else
                    {
                        cfg.SecondaryRemoteUrl = backupDevice.IpAddress;
                        _methodBase.Name.LogDebug("Function Name");
                        $"\"{cfg.SecondaryRemoteUrl}\"".LogDebug("Secondary Remote Url");
                    }
                });

            if (backupDevice.IpAddress.IsNullOrWhiteSpace())
            {
                backupDevice.Ack("Secondary Remote info received no IpAddress, might not be connected to a secondary or we are clearing secondary remote info because of promotion.");
                return Task.FromResult(true);
            }

            try
            {
                AddSecondaryRemoteInfo(backupDevice.IpAddress);
                backupDevice.Ack($"Secondary Remote info received (ip: {backupDevice.IpAddress})");
                return Task.FromResult(true);
            }
            catch (Exception e)
            {
                backupDevice.Ack($"Secondary Remote info: error ({e.Message})");
                throw;
            }
        }

        /// <summary>
        /// The raw value is split by the workflow helper into one or more addresses, and each is
        /// pushed to the shared user-specified address stream.
        /// </summary>
        public void AddSecondaryRemoteInfo(string ipAddress)
        {
            var ipAddresses = ReplayToRemoteWorkflow.FormatRawIpAddress(ipAddress);

            foreach (var ip in ipAddresses)
            {
                ReplayToRemoteWorkflow.UserSpecifiedAddresses.OnNext(new RemoteDeviceInfo()
                {
                    Address = ip
                });
            }
        }

        /// <summary>
        /// Writes a descriptor whose package URL is the backup zip path, which makes a later
        /// restore take the local branch. The zip is copied over the old backup unless it already
        /// is the backup; a failed copy is logged and not thrown.
        /// </summary>
        public void BackupTestPackage(TestPackage package, string preparationZip)
        {
            var newPackage = new TestPackage(package.Id, BackupPackageFilename, package.Password, package.StartUrl, package.ShouldClean, package.ReportProgress);
            File.WriteAllText(BackupPackageFilename.Replace(".zip", ".json"), newPackage.ToJson());

            if (preparationZip != this.BackupPackageFilename)
            {
                try
                {
                    if (File.Exists(BackupPackageFilename))
                    {
                        File.Delete(BackupPackageFilename);
                    }

                    File.Copy(preparationZip, BackupPackageFilename);
                    "Backed up testpackage".LogDebug();
                }
                catch (Exception e)
                {
                    "Could not create new backup package".LogError(e);
                }
            }
        }

        /// <summary>
        /// Needs both the zip and its descriptor; otherwise returns null, which Clean treats as
        /// nothing to restore.
        /// </summary>
        public TestPackage GetBackupTestPackage()
        {
            if (File.Exists(BackupPackageFilename) && File.Exists(BackupPackageCfg))
            {
                return File.ReadAllText(BackupPackageCfg).FromJson<TestPackage>();
            }
            return null;
        }

        /// <summary>
        /// Deletes whichever backup files exist and clears the prepared markers, the same three
        /// fields that Clean clears.
        /// </summary>
        public void RemoveBackupPackage()
        {
            if (File.Exists(BackupPackageFilename))
            {
                File.Delete(BackupPackageFilename);
            }

            if (File.Exists(BackupPackageCfg))
            {
                File.Delete(BackupPackageCfg);
            }
            _remoteCfgManager.Modify(cfg =>
            {
                cfg.StartUrl = null;
                cfg.StartupPath = null;
                cfg.PreparedWith = null;
            });
        }

        public static IObservable<Unit> Run(Func<IContainer> replayfactory,
            Action<ContainerBuilder> inputlocker, string[] args) =>
                ReplayAppWorkflow.Run(replayfactory, inputlocker, args);

        /// <summary>
        /// Registers the app module first and then the caller's registrations, so the caller's
        /// later registrations take precedence under Autofac's last-wins default.
        /// </summary>
        public static IContainer Create(Action<ContainerBuilder> registrations = null)
        {
            var builder = new ContainerBuilder();
            "Creating replay container".LogDebug();
            builder.RegisterModule<ReplayAppModule>();

            registrations?.Invoke(builder);
            return builder.Build();
        }

        /// <summary>
        /// Setting a link logs it and, once an instance has supplied a browser factory, navigates
        /// to https plus its StartUrl, with errors only logged. Setting null just clears the stored
        /// link.
        /// </summary>
        public static ReplayLaunchLink LaunchedWith
        {
            get => _launchedWith;
            set
            {
                _launchedWith = value;
                if (value != null)
                {
                    value.ToString().LogDebug("SAW LAUNCH LINK");
                }

                if (_launchedWith != null && _browser != null)
                {
                    _browser().NavigateTo("https://" + _launchedWith.StartUrl).CatchAndLogErrors();
                }
            }
        }

		[Obsolete("todo: fix this,replace .config with replayappconfigmanager")]
		public static ReplayAppConfig Config { get; set; }

        /// <summary>
        /// Sends logging to startup.log before anything else, then returns true in every case.
        /// </summary>
        public static bool OnStartup(string[] args)
        {
			Logger.WriteToFile("startup.log");

			"Replay main starting".LogDebug();

			EnsureOnlyOneMainProcessAtATime();

            "Starting".LogDebug();

            return true;
        }

        private static void EnsureOnlyOneMainProcessAtATime()
        {
	        var ourId = Process.GetCurrentProcess().Id;
	        var start = DateTime.Now;
		}


        /// <summary>
        /// Only logs and returns true.
        /// </summary>
        public static bool OnShutdown(string[] args)
        {
			"Replay Shutdown".LogDebug();

			return true;
        }

        /// <summary>
        /// Reuses the current process's start info, or a blank one if reading it throws, and points
        /// it at OsPath. Arguments drop the first entry and every one starting with "--is-", then
        /// add the reset or restart marker; for example, args [exe, "--a", "--is-x"] with
        /// reset=false become "--a" plus the restart marker. The process is registered for restart
        /// before the new one is launched.
        /// </summary>
        public void Restart(bool reset = false)
        {
            if (OnRestartAppOverride != null)
            {
                OnRestartAppOverride(reset);
                return;
            }

            if (_alreadyRestarting)
            {
                "Already restarting".LogDebug();
                return;
            }
            _alreadyRestarting = true;

            ProcessStartInfo info = null;
            try
            {
                info = _osServices.GetCurerntProcess().StartInfo;
            }
            catch (Exception)
            {
                info = new ProcessStartInfo();
            }
            info.FileName = ReplayApp.OsPath;
            info.Arguments = string.Join(" ", _osServices.GetCurrentProcessCommandLineArgs()
	            .Skip(1)
                .Where(p=> !p.StartsWith("--is-"))
	            .Concat(reset ? new[] {ReplayAppWorkflow.IsResetArg} :new[] { ReplayAppWorkflow.IsRestartArg} )
	            );
           "Scheduled restart".LogDebug();

            _jrClient.RegisterForRestart();
            _osServices.Run(info);
            "Restarting".LogInfo();
        }
    }
}
