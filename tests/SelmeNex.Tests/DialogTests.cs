using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using AppKit;
using Autofac;
using Eto.Forms;
using Eto.Mac.Forms;
using Rxns;
using SelmeNex.App.App.Browser;
using SelmeNex.App.Interfaces;
using SelmeNex.App.Remote;
using SelmeNex.AppEto;
using SelmeNex.AppForms.Eto;
using SelmeNex.Domain.Interface;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.Domain.Services.Browser;
using SelmeNex.macOS.App;
using Xunit;

namespace SelmeNex.Tests
{
    /// <summary>
    /// Tests that use the process-wide macOS main thread, Eto application or ReplayAppBridge
    /// container run alone, after the parallel ones.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class MainThreadCollection
    {
        /// <summary>
        /// Other classes join this collection by putting this same name in their [Collection]
        /// attribute, as DialogTests and ImportExtractTests do.
        /// </summary>
        public const string Name = "macOS main thread";
    }

    /// <summary>
    /// Starts Eto's Mac platform and the macOS main thread as the program does, and builds the app
    /// container with the Eto forms module, so each dialog is made by EtoReplayDialogFactory.
    /// </summary>
    public class EtoDialogsFixture : IDisposable
    {
        /// <summary>
        /// The thread that runs NSApplication.Main; Dispose joins it after Terminate.
        /// </summary>
        private readonly Thread _main;
        private readonly IContainer _container;
        /// <summary>
        /// The bridge container that was set before this fixture, put back in Dispose.
        /// </summary>
        private readonly IContainer _before;

        public EtoDialogsFixture()
        {
            // MacReplayApp initialises the platform; a process can do it only once.
            if (global::Eto.Platform.Instance == null)
            {
                global::Eto.Platform.Initialize(new global::Eto.Mac.Platform());
            }
            ReplayApp.Platform = ReplayPlatform.MacOS;

            NSApplication.ExitOnTerminate = false;
            // As a background thread, it cannot keep the process alive if the Join in Dispose
            // times out.
            _main = new Thread(() => NSApplication.Main(new string[0])) { IsBackground = true, Name = "main" };
            _main.Start();
            // Waits at most DialogTests.Timeout (10 s) for the run loop to report Running before
            // the container is built.
            SpinWait.SpinUntil(() => NSApplication.SharedApplication.Running, DialogTests.Timeout);

            // Gives each fixture its own temp folder, with app and user folders under it, so runs
            // do not share files; Dispose deletes it.
            Dir = Path.Combine(Path.GetTempPath(), "selmenex-dialogs-" + Guid.NewGuid().ToString("N"));
            Consts = new ReplayConsts
            {
                AppWorkingDirectory = Path.Combine(Dir, "app"),
                UserWorkingDirectory = Path.Combine(Dir, "user")
            };

            // The Mac program's UI thread, reliability manager and dialog factory (as MacModule
            // registers them) with the Eto forms module; the browser and profile store are stand-ins.
            _container = ReplayApp.Create(cb =>
            {
                // ExternallyOwned keeps the container from disposing the fixture's own
                // ReplayConsts.
                cb.Register(_ => Consts).AsImplementedInterfaces().SingleInstance().ExternallyOwned();
                cb.RegisterType<RemoteClientConfigManager>().AsImplementedInterfaces().SingleInstance();
                // Profile and Proxy are auto-property initialisers, which run before this
                // constructor body, so these lambdas return the fixture's instances and not null.
                cb.Register(_ => Profile).As<IProfileManager>();
                cb.RegisterType<PageBrowser>().As<IReplayBrowser>().SingleInstance();
                // The API host wraps the same single PageBrowser that IReplayBrowser resolves to.
                cb.Register(r => new ReplayBrowserApiHost(r.Resolve<IReplayBrowser>())).As<IBrowserApiHost>().SingleInstance();
                cb.RegisterType<MacReliabilityManager>().AsImplementedInterfaces().SingleInstance();
                cb.Register(_ => Proxy).As<IRequireProxyCredentials>();
                cb.RegisterType<MacScheduler>().As<IReplayUIThread>().SingleInstance();
                // With SingleInstance, one EtoReplayDialogFactory serves both the form factory and
                // the dialog factory interfaces.
                cb.Register(r => new EtoReplayDialogFactory(r.Resolve<IReplayUIThread>()))
                  .As<IReplayUIFormFactory>().As<IReplayUIDialogFactory>().SingleInstance();
                cb.RegisterModule(new EtoModule());
            });

            // ReplayAppBridge.Run sets the container the factory resolves its forms from; the
            // tests set it without starting the whole app.
            var containerProperty = typeof(ReplayAppBridge).GetProperty(nameof(ReplayAppBridge.ReplayContainer));
            _before = ReplayAppBridge.ReplayContainer;
            containerProperty.SetValue(null, _container);

            // Cast to the concrete type so tests can call Init and the dialog methods on the very
            // instance the container hands out.
            Factory = (EtoReplayDialogFactory)_container.Resolve<IReplayUIFormFactory>();
            Factory.Init(new string[0]);
        }

        public string Dir { get; }
        public ReplayConsts Consts { get; }
        public StandInProfileManager Profile { get; } = new StandInProfileManager();
        public RecordingProxyUser Proxy { get; } = new RecordingProxyUser();
        public IAppReliabilityManager Reliability => _container.Resolve<IAppReliabilityManager>();
        public EtoReplayDialogFactory Factory { get; }

        /// <summary>
        /// The container is left undisposed: disposing it would dispose the factory and with it the
        /// process's one Eto application.
        /// </summary>
        public void Dispose()
        {
            // The old container is restored before the main loop is stopped, so later fixtures do
            // not see this one.
            typeof(ReplayAppBridge).GetProperty(nameof(ReplayAppBridge.ReplayContainer)).SetValue(null, _before);
            NSApplication.SharedApplication.Terminate(null);
            _main.Join(DialogTests.Timeout);
            // An IOException here, such as a file still held open, is swallowed so it does not
            // fail teardown.
            try
            {
                Directory.Delete(Dir, true);
            }
            catch (IOException)
            {
            }
        }
    }

    [Collection(MainThreadCollection.Name)]
    public class DialogTests : IClassFixture<EtoDialogsFixture>
    {
        /// <summary>
        /// Shared by the fixture and every wait below: how long a window may take to open or a
        /// dialog to answer.
        /// </summary>
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        private readonly EtoDialogsFixture _app;

        public DialogTests(EtoDialogsFixture app)
        {
            _app = app;
        }

        [Fact]
        public void question_reports_the_button_it_was_answered_with()
        {
            // The call blocks until answered, so it runs on a worker task while the test thread
            // answers the prompt.
            var ok = Task.Run(() => _app.Factory.ShowQuestion("Quit now?", "Quit").WaitR());
            // The prompt's text, caption and buttons are checked before it is answered; Ok maps to
            // AppDialogResult.OK.
            var prompt = PendingPrompt.WaitForNext(Timeout);

            Assert.Equal("Quit now?", prompt.Text);
            Assert.Equal("Quit", prompt.Caption);
            Assert.Equal(MessageBoxButtons.OKCancel, prompt.Buttons);
            prompt.Answer(DialogResult.Ok);
            Assert.Equal(AppDialogResult.OK, Finish(ok));

            // A second question opens a fresh prompt; Cancel maps to AppDialogResult.Cancel.
            var cancel = Task.Run(() => _app.Factory.ShowQuestion("Quit now?", "Quit").WaitR());
            PendingPrompt.WaitForNext(Timeout).Answer(DialogResult.Cancel);
            Assert.Equal(AppDialogResult.Cancel, Finish(cancel));
        }

        [Fact]
        public void unlock_form_hands_back_the_trimmed_password_encrypted()
        {
            var result = Task.Run(() => _app.Factory.ShowAdminActionDialog().WaitR());
            // Passing the result task lets the wait stop early if the call ends or faults without
            // opening a form.
            var unlock = WaitForOpen<EtoUnlockForm>(result);

            OnUi(() =>
            {
                // Single also asserts that the form has exactly one password box and one unlock
                // button.
                unlock.Children.OfType<PasswordBox>().Single().Text = "  admin-pass ";
                unlock.Children.OfType<Button>().Single(b => b.Text == _app.Consts.UnlockOnBtn).PerformClick();
            });

            // "  admin-pass " comes back trimmed to "admin-pass", and it is held encrypted: the
            // raw value differs, while decrypting it gives the trimmed text.
            var typed = Finish(result);
            Assert.Equal(AppDialogResult.OK, typed.ExitCode);
            Assert.NotEqual("admin-pass", typed.Password);
            Assert.Equal("admin-pass", typed.Password.GetDecryptedValue());
            Assert.Equal(AppDialogResult.OK, unlock.Result);
        }

        [Fact]
        public void an_unlock_request_left_before_its_password_does_not_hold_back_the_next()
        {
            // The subscription is left without waiting for a result.
            var left = _app.Factory.ShowAdminActionDialog().Subscribe(_ => { });
            // Task.Delay stands in for the dialog task, so the wait ends only when the form shows
            // or after Timeout.
            var unlock = WaitForOpen<EtoUnlockForm>(Task.Delay(Timeout));
            // Unsubscribing before any password is typed, then closing the form by hand, leaves a
            // request that never answered.
            left.Dispose();
            OnUi(() => unlock.Close());

            // A fresh form must open for the next request, and closing it without a password gives
            // a null Password.
            var next = Task.Run(() => _app.Factory.ShowAdminActionDialog().WaitR());
            unlock = WaitForOpen<EtoUnlockForm>(next);
            OnUi(() => unlock.Close());
            Assert.Null(Finish(next).Password);
        }

        [Fact]
        public void proxy_form_hands_the_credentials_typed_and_confirmed_with_enter_on_after_a_407()
        {
            // A 407 status makes the reliability manager open the proxy form; the returned task is
            // true once credentials are given.
            var retry = _app.Reliability.ShouldRetryHttp(HttpStatusCode.ProxyAuthenticationRequired);
            var proxy = WaitForOpen<EtoHttpProxyForm>(retry);

            OnUi(() =>
            {
                // Sorted by TabIndex, the boxes are domain, user name and password.
                var boxes = proxy.Children.OfType<TextBox>().OrderBy(t => t.TabIndex).ToArray();
                boxes[0].Text = "CORP ";
                boxes[1].Text = " student1";
                boxes[2].Text = "proxy-pass";
                // Enter presses the dialog's default button.
                proxy.DefaultButton.PerformClick();
            });

            Assert.True(Finish(retry));
            // The stored credentials are read back for an arbitrary URI and an empty auth type;
            // "CORP " and " student1" come back trimmed to "CORP" and "student1".
            var handedOn = _app.Proxy.Credentials.GetCredential(new Uri("http://localhost/"), "");
            Assert.Equal("CORP", handedOn.Domain);
            Assert.Equal("student1", handedOn.UserName);
            Assert.Equal("proxy-pass", handedOn.Password);
        }

        [Fact]
        public void disconnection_banner_shows_on_disconnect_closes_on_connect_and_its_exit_ends_the_browser()
        {
            var client = new SwitchedClient();
            ReplayApp.DEBUG_EnforceJrConnection = true;
            // A child scope layers the switchable client, a still host, a log exporter and the
            // workflow over the fixture's container; it is disposed at the end of the using.
            using (var scope = ReplayAppBridge.ReplayContainer.BeginLifetimeScope(cb =>
            {
                cb.RegisterInstance(client).As<IRenbeNexClient>();
                cb.RegisterType<StillHost>().As<IBrowserHost>();
                cb.RegisterType<NoLogExporter>().As<IReplayLogExporter>();
                cb.RegisterType<BrowserFormWorkflow>().AsSelf();
            }))
            {
                // The task completes with the first exit type the workflow reports.
                var closed = scope.Resolve<BrowserFormWorkflow>().Start(scope.Resolve<IBrowserApiHost>()).FirstAsync().ToTask();

                // The client raises its events on a thread of its own; showing the banner holds it.
                Task.Run(() => client.Raise(false));
                // Passing closed lets the wait stop early if the workflow ends instead of showing
                // the banner.
                var banner = WaitForOpen<EtoDisconnectionBanner>(closed);
                Assert.Single(banner.Children.OfType<Button>(), b => b.Text == "Exit SelmeNex");
                client.Raise(true);
                // After Connected, the banner must hide while the workflow keeps running.
                Assert.True(SpinWait.SpinUntil(() => !banner.Visible, Timeout), "the banner stayed open after Connected");
                Assert.False(closed.IsCompleted);

                Task.Run(() => client.Raise(false));
                banner = WaitForOpen<EtoDisconnectionBanner>(closed);
                // The banner's exit button ends the workflow, which reports ExitType.Normal.
                OnUi(() => banner.Children.OfType<Button>().First(b => b.Text == "Exit SelmeNex").PerformClick());
                Assert.Equal(ExitType.Normal, Finish(closed));
            }
        }

        /// <summary>
        /// The dialog of this type that is showing: its native window is in NSApplication's list.
        /// </summary>
        private static T WaitForOpen<T>(Task dialog) where T : Window
        {
            T open = null;
            SpinWait.SpinUntil(() =>
            {
                // Each Eto window's handler gives back its widget; the first visible one of type T
                // is taken.
                open = NSApplication.SharedApplication.Windows.OfType<EtoWindow>()
                    .Select(w => w.Handler.Widget).OfType<T>().FirstOrDefault(d => d.Visible);
                return open != null || dialog.IsCompleted;
            }, Timeout);
            // If the dialog call faulted without opening anything, its base exception is rethrown
            // so the test shows the real failure instead of "did not open".
            if (open == null && dialog.IsFaulted)
            {
                throw dialog.Exception.GetBaseException();
            }
            Assert.True(open != null, typeof(T).Name + " did not open");
            return open;
        }

        /// <summary>
        /// Plays the user on the UI thread, as a click would arrive.
        /// </summary>
        private static void OnUi(Action user)
        {
            // Eto's Invoke runs the action on the UI thread and returns only after it has
            // finished.
            Application.Instance.Invoke(user);
        }

        private static T Finish<T>(Task<T> dialog)
        {
            // The timeout is asserted first, so reading Result cannot block forever.
            Assert.True(dialog.Wait(Timeout), "the dialog did not answer");
            return dialog.Result;
        }
    }

    /// <summary>
    /// The service client, connected until the test says otherwise; it raises its events from an
    /// Rx pipeline (on the current-thread scheduler), as a socket client does.
    /// </summary>
    public class SwitchedClient : NoSelmeNexServer, IRenbeNexClient
    {
        /// <summary>
        /// These hide the base class's events; Raise invokes only these.
        /// </summary>
        public new event EventHandler Connected;
        public new event EventHandler Disconnected;

        /// <summary>
        /// Observable.Return delivers its value during Subscribe, so handlers run on the thread
        /// that calls Raise; the test raises Disconnected from Task.Run so the banner can hold that
        /// thread.
        /// </summary>
        public void Raise(bool connected) =>
            Observable.Return(connected).Subscribe(c => (c ? Connected : Disconnected)?.Invoke(this, EventArgs.Empty));
    }

    /// <summary>
    /// A browser host whose screen changes do nothing.
    /// </summary>
    public class StillHost : IBrowserHost
    {
        public IObservable<Unit> Init() => Observable.Return(Unit.Default);
        public IObservable<bool> IsInForeground() => Observable.Return(true);
        public IObservable<Unit> MakeFullScreen() => Observable.Return(Unit.Default);
        public IObservable<Unit> MakeNormalScreen() => Observable.Return(Unit.Default);
        public IObservable<Unit> BlackoutScreen() => Observable.Return(Unit.Default);
        public IDisposable BlackoutOtherScreens() => null;
        public IDisposable RestoreFromBlackout() => null;
        public IDisposable SetTopMost(bool isTop) => null;
        public IDisposable StopFromSleeping() => null;
    }

    public class RecordingProxyUser : IRequireProxyCredentials
    {
        /// <summary>
        /// Holds the last credentials handed in; it is null until a proxy form answers.
        /// </summary>
        public ICredentials Credentials;

        public void SetCredentials(ICredentials credentials)
        {
            Credentials = credentials;
        }
    }

    public class StandInProfileManager : IProfileManager
    {
        /// <summary>
        /// Each member throws, so any path that reaches the profile store fails loudly instead of
        /// touching real folders.
        /// </summary>
        public string GetOrCreateProfileDirectory() => throw new NotSupportedException();
        public bool Clean() => throw new NotSupportedException();
        public void SetProfileDeviceRecord(DeviceRecord deviceRecord) => throw new NotSupportedException();
        public DeviceRecord GetProfileDeviceRecord() => throw new NotSupportedException();

        public IObservable<string> Import(string srcPath, CancellationToken cancel) => throw new NotSupportedException();
    }

    /// <summary>
    /// The browser showing a test page (not the index page).
    /// </summary>
    public class PageBrowser : IReplayBrowser
    {
        /// <summary>
        /// A BehaviorSubject gives each new subscriber the current address at once.
        /// </summary>
        public IObservable<string> Address { get; } = new BehaviorSubject<string>("http://localhost:8886/testplayer2/");
        public IObservable<bool> IsLoading => Observable.Return(false);
        public IObservable<string> Console => Observable.Never<string>();
        /// <summary>
        /// OnClosed never fires, so in these tests a close can only come from the workflow itself.
        /// </summary>
        public IObservable<ExitType> OnClosed => Observable.Never<ExitType>();
        public IObservable<string> OnNetworkError => Observable.Never<string>();
        public IDisposable ShowDevTools() => throw new NotSupportedException();
        public IObservable<Unit> ClearCache(string startupUrl) => throw new NotSupportedException();
        public IDisposable Reload(bool shouldClearCache) => throw new NotSupportedException();
        public IObservable<Unit> SetZoomLevel(double percentage) => throw new NotSupportedException();
        public IObservable<string> NavigateTo(string toUrl) => throw new NotSupportedException();
        public IObservable<string> ExecuteScript(string script) => throw new NotSupportedException();
        public void Close(ExitType reason) => throw new NotSupportedException();
        public IDisposable SetNetworkThrottling(bool offline = false, int latency = 0, int download = 0, int upload = 0) => throw new NotSupportedException();
        /// <summary>
        /// The container is left undisposed: disposing it would dispose the factory and with it the
        /// process's one Eto application.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
