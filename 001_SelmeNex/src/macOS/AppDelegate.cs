/*
 * Handles macOS application lifecycle events. Activation, deactivation, hide and unhide each push
 * a value to MacBrowserHost's foreground stream. On deactivate or hide, unless
 * ReplayLockdownIntegrityManager.TemporaryByPass is set, the host calls
 * MakeMainWindowFullScreen(false); on deactivate the host is also reactivated first. Termination
 * is refused until AllowExit is true, and a refused quit emits an Alt+Q key combination on
 * ViewController's key stream instead. Opened URLs set ReplayApp.LaunchedWith.
 */
using System;
using System.Reactive.Linq;
using SelmeNex.App;
using SelmeNex.App.Interfaces;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Common;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;
using AppKit;
using Foundation;
using SelmeNex.macOS.App;
using URL = Foundation.NSUrl;

namespace SelmeNex.macOS
{

	[Register ("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{
    /// <summary>
    /// This class sets it only when the last window closes, though the internal setter lets other
    /// code in the assembly set it too.
    /// </summary>
    public static bool AllowExit { get; internal set; }

    [Export("applicationShouldTerminateAfterLastWindowClosed:")]
    public override bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender)
    {
      AllowExit = true;
      
      return true;
    }
    
    public override void DidBecomeActive(NSNotification notification)
    {
      Logger.LogInfo("App activated");
      MacBrowserHost._foregroundDetector.OnNext(true);
      MacBrowserHost.ActiveAppWindowIf();
    }
    
    public override void DidResignActive(NSNotification notification)
    {
      try
      {
        Logger.LogInfo("App deactivated");
      
        MacBrowserHost._foregroundDetector.OnNext(false);

        // While the bypass flag is set, the app may lose focus without the host pulling it back.
        if (ReplayLockdownIntegrityManager.TemporaryByPass)
          return;

        MacBrowserHost.Activate();
        MacBrowserHost.MakeMainWindowFullScreen(false);
      }
      catch (Exception e)
      {
        Logger.LogError("Failed to activate", e);
      }
    }
    
    public override void DidHide(NSNotification notification)
    {
      try
      {
        Logger.LogInfo("App hidden");
      
        MacBrowserHost._foregroundDetector.OnNext(false);

        if (ReplayLockdownIntegrityManager.TemporaryByPass)
          return;

        MacBrowserHost.MakeMainWindowFullScreen(false);
      }
      catch (Exception e)
      {
        Logger.LogError("Failed to activate", e);
      }
    }
    
    public override void DidUnhide(NSNotification notification)
    {
      Logger.LogInfo("App unhidden");
      
      MacBrowserHost._foregroundDetector.OnNext(true);
      base.DidUnhide(notification);
    }

    public override NSApplicationTerminateReply ApplicationShouldTerminate(NSApplication sender)
    {
      if (!AllowExit)
      {
        Logger.LogInfo("Cancelled terminate app request, only allowed to terminate via supported app workflows");
        
        // The blocked quit is passed on as an Alt+Q key event, so the app's own key handling
        // receives it instead of a termination.
        ViewController._keys.OnNext(new KeyCombinationsProvider.KeyCombinationEventArgs(new KeyCombination(KeyCode.Q, KeyModifiers.Alt), null));
       
        return NSApplicationTerminateReply.Cancel;
      }
      
      return NSApplicationTerminateReply.Now;
    }

    public override void WillTerminate(NSNotification notification)
    {
      Logger.LogDebug("App exiting");
    }
    
    [Export("application:openURLs:")]
    public override void OpenUrls(NSApplication application, Foundation.NSUrl[] urls)
    {
      // Only the first URL is used, and any others are ignored.
      var url = urls[0];
      
      Logger.LogDebug($"Replay launched @ url:{url}");

      if (url != null)
        ReplayApp.LaunchedWith = ReplayLaunchLink.FromString(url.AbsoluteString);

    }
	}
}
