/*
 * Builds, runs and tears down the replay application through static state, so it can be started
 * only once per process. Run with registrations stores a RunReplay delegate that builds the
 * Autofac container and runs ReplayApp on it, then disposes the browser and container when the run
 * ends. Run then sets camel-case JSON defaults, logs the paths in use and, on first use, invokes
 * RunReplay and moves its subscription onto a scheduler chosen by platform. The _called flag, set
 * both inside the delegate and after a failed or repeated call, makes later calls return a single
 * Unit. UpdateContainer is only valid once that container exists.
 */
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using Autofac;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.Domain.Services.Browser;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Rxns;
using Rxns.Interfaces;

namespace SelmeNex.Domain.Services.Application
{
    public class ReplayAppBridge
    {
        /// <summary>
        /// Set by Run(replayConsts, registrations); Run(replayConsts) invokes whatever delegate is
        /// stored here.
        /// </summary>
        public static Func<IObservable<Unit>> RunReplay { get; set; }

        /// <summary>
        /// Assigned when ReplayApp builds the container, and replaced by UpdateContainer.
        /// </summary>
        public static IContainer        ReplayContainer { get; private set; }
        /// <summary>
        /// Extra registrations applied after the caller's own, so with Autofac's
        /// last-registration-wins rule they can override them.
        /// </summary>
        public static Action<ContainerBuilder> ConfigureReplayContainer { get; set; }

        /// <summary>
        /// Set once the replay is triggered, so both the delegate and Run(replayConsts) return a
        /// single Unit instead of starting a second instance.
        /// </summary>
        private static bool _called = false;

        public static IContainer UpdateContainer(Action<ContainerBuilder> registrations)
        {
            if (ReplayContainer == null)
                throw new Exception("Cannot update container until built");

            // The container returned by UpdateWith replaces the stored one, so later Resolve calls
            // and the final Dispose use it.
            ReplayContainer = ReplayContainer.UpdateWith(registrations);
            return ReplayContainer;
        }

        public static IObservable<Unit> Run(IReplayAppConsts replayConsts,
                                            Action<ContainerBuilder> registrations)
        {
            RunReplay
                = () =>
                  {
                      if(_called)
                      {
                          Logger.LogDebug("Replay already running");
                         return Unit.Default.ToObservable();
                      }
                      _called = true; 

                                          // Logging goes to replay.log in the app working
                                          // directory from this point on.
                                          Logger.WriteToFile(replayConsts.AppWorkingDirectory + "/replay.log");
                                          Logger.LogInfo("-----------------------------------------------------------");
                                          Logger.LogDebug("Triggering Replay startup");
                                          try
                                          {
                                              return ReplayApp
                                                  .Run(() =>
                                                       {
                                                           ReplayContainer
                                                               = ReplayApp.Create(cb =>
                                                                                  {
                                                                                      // ExternallyOwned keeps the constants object alive
                                                                                      // when the container is disposed at the end of the
                                                                                      // run.
                                                                                      cb.Register(_ => replayConsts)
                                                                                        .AsImplementedInterfaces()
                                                                                        .SingleInstance()
                                                                                        .ExternallyOwned();
                                                                                      registrations(cb);
                                                                                      ConfigureReplayContainer?.Invoke(cb);
                                                                                  });
                                                           return ReplayContainer;
                                                       },
                                                       _=>{},
                                                       replayConsts.args)
                                                  .LastOrDefaultAsync()
                                                  .SelectMany(_ =>
                                                                  Rxn.Create(() =>
                                                                             {
                                                                                 Logger.LogDebug("Disposing of replay");
                                                                                 // The browser is disposed before the container that
                                                                                 // resolved it.
                                                                                 ReplayContainer.Resolve<IReplayBrowser>().Dispose();
                                                                                 ReplayContainer.Dispose();
                                                                                 return Unit.Default;
                                                                             }))
                                                  .Catch<Unit, Exception>
                                                      (e =>
                                                       {
                                                           // Errors from the run or the cleanup are logged and
                                                           // become a single Unit, so callers always see normal
                                                           // completion.
                                                           Logger.LogError("FATAL: Replay crashed", e);
                                                           return Unit.Default.ToObservable();
                                                       });
                                          }
                                          catch (Exception e)
                                          {
                                              Logger.LogError("FATAL: Replay crashed", e);
                                              return Unit.Default.ToObservable();
                                          }
                  };
            return Run(replayConsts);
        }
        
        public static IObservable<Unit> Run(IReplayAppConsts replayConsts)
        {
            Logger.LogInfo("Starting", "ReplayAppbridge");
            JsonConvert.DefaultSettings = () => new JsonSerializerSettings
                                               {
                                                   ContractResolver = new CamelCasePropertyNamesContractResolver
                                                                      {
                                                                          NamingStrategy = new CamelCaseNamingStrategy()
                                                                      }
                                               };

            Logger.LogInfo("Using AppDataPath: " + replayConsts.AppWorkingDirectory);
            Logger.LogInfo("Using UserDAtaPath: " + replayConsts.UserWorkingDirectory);
            Logger.LogDebug("Using StartUrl: " + replayConsts.SplashHtml);
            Logger.LogDebug("Using SubProcessPath: " + ReplayApp.OsPath );

            // The condition covers only the try statement; once _called is set, control goes
            // straight to the final return.
            if(!_called)
            try
            {
                // The delegate runs here on the caller's thread; only the subscription to the
                // observable it returns is moved onto the scheduler.
                var startupObservable = RunReplay();
                // On PWA the subscription stays on the current thread; elsewhere it gets a new
                // thread.
                var scheduler = ReplayApp.Platform == ReplayPlatform.PWA ? (IScheduler) Scheduler.Immediate : NewThreadScheduler.Default;
                
               return startupObservable
                                                .SubscribeOn(scheduler)
                                                .Catch<Unit, Exception>(ee =>
                                                     {
                                                         Logger.LogError("ReplayApp terminated", ee);
                                                         return Unit.Default.ToObservable();
                                                     })
                                                .FinallyR(() =>
                                                          {
                                                              Logger.LogDebug("Replay finished");
                                                          });
            }
            catch (Exception e)
            {
                Logger.LogError("While runing", e);
            }
            // Reached after an exception or on any later call; marking _called ensures no later
            // call tries to start the replay again.
            _called = true;
            return Unit.Default.ToObservable();
        }
    }
}
