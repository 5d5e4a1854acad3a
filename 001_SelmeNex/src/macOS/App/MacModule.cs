/*
 * Wires the macOS app into the Autofac container and sets up its exit path. Create registers the
 * mobile browser and remote modules, the Mac-specific services as singletons, and four Eto dialogs
 * that are built anew on each resolve. Each dialog passes through
 * FixFullscreenLockdownHidingModal, which hands its native window to MacBrowserHost.MakeAppWindow
 * on load and disposes the returned handle on close. Start only replaces the static ReplayApp.Exit
 * hook and returns an empty disposable, so nothing is torn down when the module stops.
 */
using System.IO.Pipes;
using System.Reactive.Disposables;
using AppKit;
using Autofac;
using Autofac.Builder;
using Eto.Forms;
using Foundation;
using SelmeNex.AppEto;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.App;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.AppForms;
using SelmeNex.AppForms.Eto;
using SelmeNex.Maui;
using SelmeNex.Maui.App;
using Rxns;

namespace SelmeNex.macOS.App
{
    public class MacModule : AppModule
    {
        public override string Name => nameof(MacReplayApp);

        public override IDisposable Start(IContainer container, bool wasRestartedToCompleteOperation, bool shouldCleanCurrent, string[] args)
        {
            // AllowExit is set before Terminate so the app delegate already sees it when the
            // termination request reaches it.
            ReplayApp.Exit = () =>
            {
                Logger.LogInfo("Exiting masOS gracefully");
                AppDelegate.AllowExit = true;
                NSApplication.SharedApplication.Terminate(null);
            };

            return Disposable.Empty;
        }

        public override void Create(ContainerBuilder cb)
        {
            cb.RegisterModule(new MobileBrowserModule());
            cb.RegisterModule(new RemoteModule());

            cb.RegisterType<MacPermissionManager>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<MacProhibitedProcesses>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<MacClipboardManager>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<MacProcessProvider>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<MacBrowserHost>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<VmDetector>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<MacVmDetectionFactory>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<MacSystempProfiler>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<macOSCleanCacheManager>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<MacReliabilityManager>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<MacFilesToCrcCfg>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<ImportFormWorkflow>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<ExtractFormWorkflow>().AsImplementedInterfaces().SingleInstance();

            // The dialog factory is built from the UI thread service and exposed only as
            // IReplayUIFormFactory.
            cb.Register((r) => new EtoReplayDialogFactory(r.Resolve<IReplayUIThread>())).As<IReplayUIFormFactory>().SingleInstance();
            cb.Register((r) =>
            {
                // Resolving IComponentContext gives a context that stays usable outside this
                // registration lambda; because the registration is per dependency, each resolve
                // creates a new form with its own load and close handlers.
                var c = r.Resolve<IComponentContext>();
                return FixFullscreenLockdownHidingModal(
                    new EtoExtractStudentResponseForm(
                        c.Resolve<IReplayAppConsts>(),
                        c.Resolve<IExtractWorkflow>(),
                        c.Resolve<IReplayUIThread>(),
                        c.Resolve<IBrowserApiHost>(),
                        c.Resolve<IReplayApp>()), c.Resolve<IReplayUIThread>());
            }).AsSelf().InstancePerDependency();

            cb.Register((r) =>
            {
                var c = r.Resolve<IComponentContext>();
                return FixFullscreenLockdownHidingModal(new EtoImportForm(
                    c.Resolve<IImportWorkflow>(),
                    c.Resolve<IReplayAppConsts>(),
                    c.Resolve<IReplayUIDialogFactory>(),
                    c.Resolve<IReplayUIThread>()), c.Resolve<IReplayUIThread>());
            }).AsSelf().InstancePerDependency();

            cb.Register((r) =>
            {
                var c = r.Resolve<IComponentContext>();
                // The UI thread service is resolved once here and passed to the wrapper for this
                // dialog.
                var ui = c.Resolve<IReplayUIThread>();
                return FixFullscreenLockdownHidingModal(new EtoUnlockForm(c.Resolve<IReplayAppConsts>(), c.Resolve<IReplayApp>(), c.Resolve<IBrowserApiHost>(), c.Resolve<IPasswordService>()), ui);
            }).AsSelf().InstancePerDependency();

            cb.Register((r) =>
            {
                var c = r.Resolve<IComponentContext>();
                return FixFullscreenLockdownHidingModal(new EtoHttpProxyForm(
                       c.Resolve<IReplayAppConsts>(), c.Resolve<IReplayUIDialogFactory>(), c.Resolve<IPasswordService>()), c.Resolve<IReplayUIThread>());
            }).AsSelf().InstancePerDependency();

            cb.RegisterType<XamMacReplayDialogFactory>().AsImplementedInterfaces().SingleInstance();

            cb.RegisterType<MacInputInterceptor>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<HandoffLockdown>().AsImplementedInterfaces().SingleInstance();

            // The version string is read from CFBundleVersion in the main bundle's Info dictionary
            // when this singleton is first resolved; the first constructor argument is passed as
            // null.
            cb.Register((ctx) => new AppInfoProvider(null, NSBundle.MainBundle.InfoDictionary["CFBundleVersion"].ToString())).SingleInstance().AsImplementedInterfaces();
            cb.RegisterType<MacAppUpdater>().AsImplementedInterfaces().SingleInstance();

            cb.RegisterType<MacScheduler>().AsImplementedInterfaces().SingleInstance();

            cb.RegisterType<EmbedIOProfileManager>().AsImplementedInterfaces().SingleInstance();
        }

        /// <summary>
        /// Returns the same dialog with handlers attached. The shared stopCapturingFocus starts as
        /// an empty disposable, so the close handler has something to dispose even if LoadComplete
        /// never ran or returned early.
        /// </summary>
        private T FixFullscreenLockdownHidingModal<T>(T dialog, IReplayUIThread ui) where T : Dialog
        {
            IDisposable stopCapturingFocus = Disposable.Empty;
            dialog.LoadComplete += (sender, args) =>
            {
                try
                {
                    var window = dialog.ControlObject as Eto.Mac.Forms.EtoWindow;
                    // When the native control is not an EtoWindow the dialog is left unchanged and
                    // the empty disposable stays in place.
                    if (window == null)
                    {
                        return;
                    }

                    // The handle is kept in the captured variable so the close handler can undo
                    // the window change.
                    stopCapturingFocus = MacBrowserHost.MakeAppWindow(window, ui);
                }
                catch (Exception ex)
                {
                    // Errors are logged instead of rethrown so a failed window adjustment does not
                    // escape the LoadComplete event.
                    Logger.LogError("Failed to fix fullscreen", ex);
                }
            };

            dialog.Closed += (sender, args) =>
            {
                try
                {
                    // Disposing here ends the window change made on load.
                    stopCapturingFocus.Dispose();
                }
                catch (Exception ex)
                {
                    Logger.LogError("Failed to close fix fullscreen", ex);
                }
            };

            return dialog;
        }
    }
}
