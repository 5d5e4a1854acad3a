/*
 * Provides headless implementations of the log-export and UI form and dialog interfaces, so the
 * app can run without any window. NoLogExporter exports nothing. NoFormFactory answers some
 * dialogs with fixed results and writes info and alert text to the debug log. For the other
 * dialogs it throws NotSupportedException.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using SelmeNex.App.Interfaces;
using SelmeNex.Domain.Interfaces;
using Rxns;
using Rxns.Interfaces;

namespace SelmeNex.Domain.Services.Application
{
    public class NoLogExporter : IReplayLogExporter
    {
        /// <summary>
        /// Ignores the flag and produces Unit.Default without writing any logs or tapes.
        /// </summary>
        public IObservable<Unit> Export(bool trueDebugLogsFalseTapes)
        {
            return Unit.Default.ToObservable();
        }
    }

    public class NoFormFactory : IReplayUIFormFactory, IReplayUIDialogFactory
    {
        /// <summary>
        /// Created once in the constructor and passed to both the splash and the shutdown
        /// callbacks, so they share one status form whose status and version text goes to the debug
        /// log.
        /// </summary>
        private readonly IStatusForm _status;
        public NoFormFactory()
        {
            _status = new SelmeNex.App.App.Browser.HeadlessSplashScreen(this, (s, s1) => Logger.LogDebug(s, "Status"), s => Logger.LogDebug(s,"Version"));
        }

        public IObservable<string> ShowOpenFile(string filterName, string[] filterExtentsions, object parent)
        {
            throw new NotSupportedException();
        }

        public void Init(string[] args)
        {
        }

        public IObservable<Unit> ShowSplashScreen(Func<IStatusForm, IObservable<Unit>> onShow)
        {
            return onShow(_status);
        }

        /// <summary>
        /// A fresh subject that nothing in this class feeds, so a subscriber gets no ExitType and
        /// no completion from here.
        /// </summary>
        public IObservable<ExitType> ShowBrowserForm(string url)
        {
            return new Subject<ExitType>();
        }
        public IObservable<Unit> ShowShutdownScreen(Func<IStatusForm, IObservable<Unit>> onShow)
        {
            return onShow(_status);
        }

        public void SetMainWindow(object control)
        {
        }

        /// <summary>
        /// Every question is answered OK without showing anything, so callers go on as if the user
        /// confirmed.
        /// </summary>
        public IObservable<AppDialogResult> ShowQuestion(string text, string caption)
        {
            return AppDialogResult.OK.ToObservable();
        }

        public IObservable<Unit> ShowInfo(string text, string caption)
        {
            Logger.LogDebug(text + " " + caption);
            return Unit.Default.ToObservable();
        }

        public IObservable<Unit> ShowAlert(string text, string caption)
        {
            Logger.LogDebug(text + " " + caption);
            return Unit.Default.ToObservable();
        }


        public IObservable<AdminActionDialogResult> ShowAdminActionDialog()
        {
            throw new NotSupportedException();
        }

        public IDisposable ShowExportProfileDialog()
        {
            throw new NotSupportedException();
        }

        public IObservable<AppDialogResult> ShowImportProfileDialog()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Answered with Cancel, unlike ShowQuestion, so the extraction is declined.
        /// </summary>
        public IObservable<AppDialogResult> ShowExtractStudentResponseDialog()
        {
            return AppDialogResult.Cancel.ToObservable();
        }

        public IObservable<AppDialogResult> ShowDisconnectedBanner()
        {
            throw new NotSupportedException();
        }

        public IObservable<HttpAuthDialogResult> ShowHttpAuthDialog()
        {
            throw new NotSupportedException();
        }

        public IObservable<Unit> DismissAlert()
        {
            Logger.LogDebug("Dismiss Alert not implemented yet");
            return Unit.Default.ToObservable();
        }

        /// <summary>
        /// The suggested filename is echoed back as the chosen file, so the caller saves under that
        /// name.
        /// </summary>
        public IObservable<string> OpenSaveFile(string suggestedFilename)
        {
            return suggestedFilename.ToObservable();
        }
    }
}
