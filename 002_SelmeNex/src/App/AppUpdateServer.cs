/*
 * Stands in for the update pipeline without touching the network or disk.
 * AlwaysUpdateAppRegardless answers every tenant with one fixed config that offers only a Windows
 * download. AppUpdateSimulator pretends to install an update by emitting rising progress values on
 * a timer. The two classes are independent of each other.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;
using Rxns;

namespace SelmeNex.App
{
    public class AlwaysUpdateAppRegardless : IAppUpdateServer
    {
        private string _baseUrl;

        /// <summary>
        /// The tenant argument is ignored. A new config is built on each call with the macOS, iOS
        /// and Android downloads left null, and the download URL passes through LogDebug as it is
        /// assigned.
        /// </summary>
        public IObservable<ReplayAppConfig> GetUpdatesForTenant(string tenant)
        {
            return new ReplayAppConfig
            {
                DownloadWindows = new AppUpdateVersionInfo
                {
                    Version = "5.5.0",
                    DownloadUrl = $"http://localhost:8080/SelmeNex.msi".LogDebug("URL REQUIRED"),
                    
                }
            }.ToObservable();

        }        
        public IObservable<Unit> SetUpdatesForTenant(string tenant)
        {
            return new Unit().ToObservable();
        }

        public void Connect(string baseUrl)
        {
            _baseUrl = baseUrl;
        }
    }

    public class AppUpdateSimulator : IAppUpdater
    {
        public IObservable<float> Install(AppUpdateVersionInfo updateVersion)
        {
            Logger.LogInfo("Updating to " + updateVersion.Version + "@" + updateVersion.DownloadUrl);
            Logger.LogInfo($"Updater not implemented on {ReplayApp.Platform} yet");
            // Progress is a local inside the Create lambda, so each subscriber gets its own count
            // starting at zero. Each timer value adds 0.1, and the observer completes once the sum
            // reaches 1.
            return Rxn.Create<float>(o =>
            {
                float progress = 0;
                return Rxn.Then(TimeSpan.FromSeconds(0.1))
                    .Do(_ =>
                    {
                        progress += 0.1f;
                        o.OnNext(progress);
                        if (progress >= 1)
                        {
                            o.OnCompleted();
                        }
                    })
                    .CatchAndLogErrors();
            });
        }

        public IObservable<string> CheckForFailedUpdate()
        {
            // Maps whatever the source emits to a fixed installer path, without looking at any
            // real install state.
            return "".ToObservable().Select(_ => @"C:\Users\replayuser\AppData\Local\Temp\SelmeNexInstallTemp\SelmeNex.msi");
        }
    }
}
