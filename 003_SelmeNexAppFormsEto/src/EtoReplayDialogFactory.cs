/*
 * Shows the app's Eto dialogs and message boxes as observables and acts as its own UI-thread
 * dispatcher. Init attaches or reuses the Eto Application and stores it in the static EtoApp;
 * until then the InvokeOnUiThread overloads run work without dispatching it. Forms are resolved
 * from the container captured at construction. A one-slot semaphore keeps the admin, extract and
 * import dialogs from overlapping: the admin dialog answers Cancel when the slot is taken, while
 * the other two block their caller until it is freed. OnClosed fires as dialogs close.
 */
namespace SelmeNex.AppForms.Eto
{
    using global::Eto.Drawing;
    using global::Eto.Forms;

    using SelmeNex.Domain.Interfaces;
    using SelmeNex.Domain.Services.Application;

    using Autofac;

    using Rxns.Interfaces;

    using System;
    using System.IO;
    using System.Reactive;
    using System.Reactive.Concurrency;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;
    using System.Reactive.Threading.Tasks;
    using System.Threading;
    using System.Threading.Tasks;
    using Unit = System.Reactive.Unit;

    using SelmeNex.AppEto;
    using SelmeNex.Domain.Interfaces.Remote;
    using SelmeNex.Domain.Services.Application.Remote;

    using Rxns;

    public static class formexts
    {
        /// <summary>
        /// Casts by numeric value, so each Eto DialogResult member must share its number with the
        /// matching AppDialogResult member.
        /// </summary>
        public static AppDialogResult AsDialogResult(this DialogResult result) => (AppDialogResult)result;
        /// <summary>
        /// Only the exit code is filled; the credential fields stay unset.
        /// </summary>
        public static HttpAuthDialogResult AsHttpDialogResult(this AppDialogResult result) => new HttpAuthDialogResult { ExitCode = result };
    }

    public class EtoReplayDialogFactory : IReplayUIFormFactory, IReplayUIDialogFactory, IReplayUIThread, IDisposable
    {
        private readonly IContainer _formResolver;
        private readonly IReplayUIThread _ui;
        private bool _hasInited = false;

        public static Action OnClosed;
        public static Application EtoApp { get; set; }
        public static Action ParentWIndow { get; set; }

        public object MainWindow { get; set; }
        public bool IsInForeground { get; set; }

        public void Dispose()
        {
            MainWindow = null;
            EtoApp.Dispose();
            Logger.LogDebug("Disposed on ETO and mainwindow reference");
        }
        private readonly SemaphoreSlim _oneModalAtATime;

        /// <summary>
        /// The container is read from the static ReplayAppBridge.ReplayContainer at construction
        /// time, so it must already be set when this object is built.
        /// </summary>
        public EtoReplayDialogFactory(IReplayUIThread ui = null)
        {
            _formResolver = ReplayAppBridge.ReplayContainer;
            _ui = ui ?? this; // make the UI Thread ourselves.
            // Initial count 1 means at most one modal dialog holds the slot at a time.
            _oneModalAtATime = new SemaphoreSlim(1);
        }

        public IObservable<string> ShowOpenFile(string filterName, string[] filterExtentsions, object parent)
        {
            return _ui.InvokeOnUiThread("OpenFile", () =>
            {
                var od = new OpenFileDialog();
                od.Filters.Add(new FileFilter(filterName, filterExtentsions));
                // The parent is cast with as, so a non-Control parent becomes null. OnClosed runs
                // after the dialog closes whatever the outcome, and a cancelled dialog yields null
                // rather than no value.
                var result = od.ShowDialog(parent as Control);
                OnClosed?.Invoke();
                return result == DialogResult.Ok ? od.FileName : null;
            });

        }

        public void Init(string[] args)
        {
            // Repeat calls return early, so the Application is attached and the handler subscribed
            // only on the first call.
            if (this._hasInited)
            {
                return;
            }

            this._hasInited = true;
            Logger.LogDebug("Attaching Eto Forms to Replay");
            Application app = null;

            try
            {
                // If creating or attaching a new Application throws, the existing
                // Application.Instance is used instead.
                app = new Application(global::Eto.Platform.Detect).Attach();
            }
            catch (Exception)
            {
                app = Application.Instance;
            }

            app.UnhandledException += OnAppUnhandledException;
            // Setting EtoApp switches the InvokeOnUiThread overloads from direct execution to
            // dispatching through this Application.
            EtoApp = app;
        }

        private void OnAppUnhandledException(object sender, global::Eto.UnhandledExceptionEventArgs eventArgs)
        {
            // ExceptionObject may not be an Exception; in that case it is wrapped in a new
            // Exception carrying its text, so the logger always receives an Exception.
            Logger.LogError("FATAL ERROR IN FORMS", this, eventArgs?.ExceptionObject as Exception ?? new Exception(eventArgs?.ExceptionObject?.ToString()));
        }

        public IObservable<AppDialogResult> ShowQuestion(string text, string caption)
        {
            // The OK/Cancel MessageBox result is mapped to AppDialogResult through AsDialogResult.
            return _ui.InvokeOnUiThread("ShowQ", () => MessageBox.Show(text, caption, MessageBoxButtons.OKCancel, MessageBoxType.Question).AsDialogResult());
        }

        public IObservable<Unit> ShowAlert(string text, string caption)
        {
            // The MessageBox result is discarded; the observable only signals that the alert was
            // dismissed.
            return _ui.InvokeOnUiThread("ShowAlrt", () => MessageBox.Show(text, caption, MessageBoxButtons.OK, MessageBoxType.Error).AsDialogResult()).Select(_ => Unit.Default);
        }

        public IObservable<Unit> ShowInfo(string text, string caption)
        {
            return _ui.InvokeOnUiThread("ShowInfo", () => MessageBox.Show(text, caption, MessageBoxButtons.OK, MessageBoxType.Information).AsDialogResult()).Select(_ => Unit.Default);
        }

        public IObservable<Unit> DismissAlert()
        {
            Logger.LogDebug("Dismiss Alert not implemented yet");
            return Unit.Default.ToObservable();
        }

        public static global::Eto.Platform PlatformBoostrapper { get; set; } = global::Eto.Platform.Detect;

        public void SetMainWindow(object control)
        {
            // This value is only stored; the modal dialogs in this class use EtoApp.MainForm as
            // their owner instead.
            MainWindow = control;
        }

        /// <summary>
        /// This method is called from background threads
        /// </summary>
        public IObservable<AdminActionDialogResult> ShowAdminActionDialog()
        {
            // When another dialog holds the slot, the request is answered with Cancel at once
            // instead of queuing behind it.
            if (_oneModalAtATime.CurrentCount == 0)
            {
                return Observable.Return(new AdminActionDialogResult { ExitCode = AppDialogResult.Cancel });
            }

            // IsInForeground stays true until the outer FinallyR resets it after the whole dialog
            // sequence ends.
            IsInForeground = true;
            return _oneModalAtATime.WaitAsync().ToObservable().SelectMany(e =>
            {
                // The slot is released once: when the password arrives, before the admin action it
                // starts opens its own dialog, or when the dialog fails or its subscriber leaves
                // before that.
                var held = 1;
                void Release()
                {
                    // Interlocked.Exchange lets only the first of Do and FinallyR perform the
                    // release, so this acquisition is released exactly once.
                    if (Interlocked.Exchange(ref held, 0) == 1)
                    {
                        OnClosed?.Invoke();
                        _oneModalAtATime.Release();
                    }
                }

                return _ui.InvokeOnUiThread("ShowAdminAction", Rxn.DfrCreate(() =>
                    {
                        // A fresh form is built for each showing, since EtoUnlockForm is
                        // registered per dependency.
                        var unlock = _formResolver.Resolve<EtoUnlockForm>();

                        if (ReplayApp.Platform == ReplayPlatform.Desktop)
                        {
                            return Rxnx.Run(SynchronizationContext.Current, () => {
                                // we use show modal here because our program would exit the message loop if we use modal async.
                                unlock.ShowModal();
                                return unlock.Password;
                            });
                        }

                        // we are probably a mobile application, and should call Modal async instead.
                        return unlock.ShowModalAsync(EtoApp.MainForm).ToObservable().Select(p => unlock.Password);
                    }).Do(_ => Release())
                    .FinallyR(() => Release())
                    .Select((string password) => 
                        new AdminActionDialogResult { Password = password, ExitCode = AppDialogResult.OK }
                    )).FinallyR(() => IsInForeground = false);
            });
        }

        public IObservable<AppDialogResult> ShowExtractStudentResponseDialog()
        {
            // Blocks the calling thread until the slot is free. This happens when the method is
            // called rather than on subscription; the FinallyR below releases the slot.
            this._oneModalAtATime.Wait();

            return this._ui.InvokeOnUiThread("ShowExtract",
                Rxn.DfrCreate(() =>
                {
                    var extract = this._formResolver.Resolve<EtoExtractStudentResponseForm>();

                    // On desktop, ShowModal blocks until the form closes and its Result is then
                    // returned. Other platforms map the async modal's completion to the form's
                    // Result.
                    if (ReplayApp.Platform == ReplayPlatform.Desktop)
                    {
                        return Rxnx.Run(SynchronizationContext.Current, () =>
                        {
                            extract.ShowModal();
                            return extract.Result.ToObservable();
                        });
                    }

                    return extract.ShowModalAsync(EtoApp.MainForm).ToObservable().Select(_ => extract.Result);
                })
                .FinallyR(() =>
                {
                    OnClosed?.Invoke();
                    this._oneModalAtATime.Release();
                }));
        }

        public IObservable<AppDialogResult> ShowImportProfileDialog()
        {
            // Uses the same blocking acquisition as the extract dialog, but here the release is
            // attached outside the UI-thread invocation, so it runs when the returned observable
            // terminates or is disposed.
            this._oneModalAtATime.Wait();
            return this._ui.InvokeOnUiThread("ShowImport",
                Rxn.DfrCreate(() =>
                {
                    // IImportWorkflow is registered as a singleton, so this is the shared workflow
                    // whose Result is read after the form closes.
                    var importWorkflow = this._formResolver.Resolve<IImportWorkflow>();
                    var importForm = this._formResolver.Resolve<SelmeNex.AppEto.EtoImportForm>();

                    if (ReplayApp.Platform == ReplayPlatform.Desktop)
                    {
                        return Rxnx.Run(SynchronizationContext.Current, () =>
                        {
                            importForm.ShowModal();
                            return importWorkflow.Result;
                        });
                    }

                    return importForm.ShowModalAsync(EtoApp.MainForm).ToObservable().Select(_ => importWorkflow.Result);
                }))
                .FinallyR(() =>
                {
                    OnClosed?.Invoke();
                    this._oneModalAtATime.Release();
                });
        }

        public IObservable<AppDialogResult> ShowDisconnectedBanner()
        {
            // Not gated by the semaphore; a new banner is resolved for each subscription.
            return Rxn.DfrCreate(() => Rxn.Create<AppDialogResult>(o =>
            {
                var banner = this._formResolver.Resolve<EtoDisconnectionBanner>();

                Logger.CatchAndLogErrors(
                    CurrentThreadScheduler.Instance.Run(() => this._ui.InvokeOnUiThread("ShowDisconnect", () =>
                    {
                        // ShowModal blocks the UI callback until the banner closes; its Result is
                        // then pushed and the sequence completes.
                        banner.ShowModal(EtoApp.MainForm);

                        OnClosed?.Invoke();

                        o.OnNext(banner.Result);
                        o.OnCompleted();
                    })));

                // Disposing the subscription closes the banner and pushes Cancel, which gives
                // callers a way to dismiss it from code.
                return Disposable.Create(() =>
                {
                    banner.Close();
                    o.OnNext(AppDialogResult.Cancel);
                    o.OnCompleted();
                });
            }));
        }

        public IObservable<HttpAuthDialogResult> ShowHttpAuthDialog()
        {
            // Resolved when the method is called, outside the UI thread, and captured so the
            // Select below can read its properties after the dialog.
            var httpAuth = this._formResolver.Resolve<EtoHttpProxyForm>();

            // The lambda returns an observable, so the generic Func<T> overload is used with T
            // being that observable. Select ignores the emitted value and builds the result from
            // the form's properties.
            return this._ui.InvokeOnUiThread("ShowHttpAuth",
                () =>
                {
                    if (ReplayApp.Platform == ReplayPlatform.Desktop)
                    {
                        httpAuth.ShowModal();
                        return Task.CompletedTask.ToObservable();
                    }

                    return httpAuth.ShowModalAsync(EtoApp.MainForm).ToObservable();
                }).Select(_ => new HttpAuthDialogResult
                {
                    ExitCode = httpAuth.DialogResult,
                    Domain = httpAuth.Domain,
                    Password = httpAuth.Password,
                    Username = httpAuth.Username
                })
                .FinallyR(() => OnClosed?.Invoke());
        }

        public IObservable<Unit> InvokeOnUiThread(string name, Action toInvoke, bool throwOnFailure = false)
        {
            Logger.LogDebug("Eto UI THREAD");
            // Before Init sets EtoApp, the action runs through Rxn.Create instead of being
            // dispatched to a UI thread.
            if (EtoApp is null)
            {
                return Rxn.Create(() =>
                {
                    toInvoke();
                    return Unit.Default;
                });
            }

            // InvokeAsync queues the action immediately; the resulting Task is wrapped and its
            // completion mapped to Unit.
            return EtoApp.InvokeAsync(toInvoke).ToObservable().Select(_ => Unit.Default);
        }

        public IObservable<T> InvokeOnUiThread<T>(string name, Func<T> toInvoke, bool throwOnFailure = false)
        {
            Logger.LogDebug("Eto UI THREAD");

            if (EtoApp is null)
            {
                return Rxn.Create(toInvoke);
            }

            return EtoApp.InvokeAsync(toInvoke).ToObservable();
        }

        public IObservable<T> InvokeOnUiThread<T>(string name, IObservable<T> toInvoke)
        {
            Logger.LogDebug("Eto UI THREAD");
            if (EtoApp is null)
            {
                // Without an Application the source is returned unchanged, so it runs lazily on
                // the subscriber's thread and keeps all of its values.
                return toInvoke;
            }

            // ToTask subscribes on the UI thread as soon as this method is called and keeps only
            // the last value. SelectMany awaits that task, so an empty source ends in an error.
            return EtoApp.InvokeAsync(() => toInvoke.ToTask()).ToObservable()
                .SelectMany(async s => await s);
        }

        public IObservable<Unit> InvokeOnUiThread(string name, Action toInfo, TimeSpan after)
        {
            // Throws at call time, not as an error on a returned observable.
            throw new NotSupportedException();
        }

        public IObservable<string> OpenSaveFile(string suggestedFilename)
        {
            Logger.LogDebug("Eto OpenSAveFIle not implemented!");

            return suggestedFilename.ToString().ToObservable();
        }
    }
}
