/*
 * Reports startup and shutdown progress without a window, through a status callback, a version
 * callback and logging. Each step first reports its title, then ShowStep reports it again under a
 * step type and wraps the optional action observable, so that failures are logged, reported and
 * rethrown. Dispose steps also swallow errors. The action itself is subscribed only when the
 * caller subscribes to the returned observable.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;

namespace SelmeNex.App.App.Browser
{
    public class HeadlessSplashScreen : IStatusForm
    {
        private readonly IReplayUIDialogFactory _ui;
        /// <summary>
        /// Called with two strings: either the title twice, or a step type together with the title,
        /// the failure message or "Restarting".
        /// </summary>
        private readonly Action<string,string> _status;
        private readonly Action<string> _version;

        
        public HeadlessSplashScreen(IReplayUIDialogFactory ui, Action<string,string> status, Action<string> version)
        {
            _ui = ui;
            _status = status;
            _version = version;
        }

        public void SetVersion(string version)
        {
            Logger.LogDebug($"Version: {version}");
            _version(version);
        }


        public IObservable<Unit> ShowInitStep(string title, string failMessage = null, IObservable<Unit> action = null, TimeSpan? delay = null)
        {
            Logger.LogDebug($"Running {title}");
            _status(title, title);
            return ShowStep("startup", title, failMessage, action, delay);
        }

        public IObservable<Unit> ShowDisposeStep(string title, string failMessage = null, IObservable<Unit> action = null, TimeSpan? delay = null)
        {
            Logger.LogDebug($"Runningx {title}");
            _status(title, title);
            // ShowStep has already reported the error, so the error is replaced with a Unit
            // sequence and the returned shutdown step does not fail.
            return ShowStep("shutdown", title, failMessage, action, delay).Catch((Exception e) =>
            {
                Logger.LogInfo("Ignoring failure on shutdown");
                return Unit.Default.ToObservable();
            });
        }

        public IObservable<Unit> ShowStep(string type, string title, string failMessage = null, IObservable<Unit> action = null, TimeSpan? delay = null)
        {
            Func<Exception, IObservable<Unit>> onError = (Exception e) =>
            {
                // This exception is not logged as an error, and the status only shows
                // "Restarting", but the exception is still rethrown.
                if (e is ReplayNotCleanedException)
                {
                    _status(type, "Restarting");                                        
                }
                else
                {
                    Logger.LogError($"Step '{title}' failed with: {failMessage}", e);
                    _status(type, failMessage);
                }
                return Observable.Throw<Unit>(e);
            };

            _status(type, title);
            Logger.LogInfo($"Init'ing {title}");
            return (action ?? Unit.Default.ToObservable()).Catch(onError);
        }
    }
}
