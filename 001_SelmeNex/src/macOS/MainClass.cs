/*
 * Main passes the arguments to MacReplayApp.Run and returns 0. RunTest repeats a process-watching
 * check ten times on one event-loop scheduler. Each round kills every newly reported process that
 * has not exited, while a 500 ms Rxn.Then timer starts Safari. After five seconds, the round
 * disposes the cancellation source and the spawner, sets cancel to null, spin-waits one second and
 * then disposes the watcher. Until cancel is null, the calling thread pumps the main CFRunLoop in
 * short slices.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using SelmeNex.Domain.Interfaces.Common;
using SelmeNex.Domain.Services.Browser;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.macOS.App;
using SelmeNex.Maui.App;
using AppKit;
using CoreFoundation;
using Foundation;
using ObjCRuntime;
using Rxns;

using static SelmeNex.Domain.Services.Application.Logger;
using static System.Console;

using Logger = SelmeNex.Domain.Services.Application.Logger;

namespace SelmeNex.macOS
{
  class MainClass
  {
    static int Main(string[] args)
    {
      MacReplayApp.Run(args);
      
      return 0;
    }

    public static void RunTest()
    {
      NSApplication.Init();

      var threadTestScheduler = new EventLoopScheduler();

      var processProvider = new MacProcessProvider();

      for (int i = 0; i < 10; i++)
      {
        LogDebug($"Run #{i}");
        should_not_fail_when_observing_runningapps(processProvider, threadTestScheduler);
      }
    }

    public static void should_not_fail_when_observing_runningapps(MacProcessProvider processes, IScheduler spawnLoop)
    {
      var cancel = new CancellationTokenSource();

      // MakeReliable receives a factory for the process stream plus an error callback for the
      // watcher.
      var cancelSub = Logger.CatchAndLogErrors(Rxn.MakeReliable(
        () => processes.GetNewProcesses().Do(p => 
        {
          Logger.LogDebug("Saw proc: " + p.Name);
          
          var process = Process.GetProcessById(p.ProcessId);
          
          if (!process.HasExited)
            process.Kill();
          
        }), e => Logger.LogError("running apps watcher failed", e)));

      var spawnProcess = new Action(() =>
      {
        try
        {
          Process.Start(new ProcessStartInfo("/Applications/safari.app") { UseShellExecute = true });
        }
        catch (Exception e)
        {
          Logger.LogError("while killing", e);
        }
      });

      var spawnNew = Logger.CatchAndLogErrors(Rxn.Then(TimeSpan.FromMilliseconds(500), true, spawnLoop).Do(_ =>
      {
        Logger.LogDebug("Spawning");

        spawnProcess.Invoke();
      }));

      Logger.CatchAndLogErrors(Rxn.Then(TimeSpan.FromSeconds(5), false).Do(_ =>
      {
        Logger.LogDebug("Canceling");

        cancel.Dispose();
        spawnNew.Dispose();
        // Setting cancel to null is what ends the pumping loop below, and the disposals above
        // happen before it.
        cancel = null;

        Rxnx.SpinWait(TimeSpan.FromSeconds(1));

        cancelSub.Dispose();
      }).FirstAsync());

      while (cancel != null)
      {
        // Runs one main-run-loop pass of at most 1 ms that returns after a handled source, so
        // main-loop callbacks keep running while this thread waits.
        CFRunLoop.Main.RunInMode(NSRunLoopMode.Default.GetConstant(), 0.001, true);
        Thread.SpinWait(10);
      }
    }
  }
}
