/*
 * Runs a chain of macOS checks and settings changes at startup, and stops startup with an
 * exception if the app bundle is outside an Applications folder, a VNC server app is running,
 * screen sharing is active, or an sshd process is found. OnStart links the steps with SelectMany,
 * so each step starts only after the previous one emits, and a thrown exception ends the whole
 * chain. The screen lock is switched off with a defaults write run through AppleScript, and
 * Dispose switches it back on. When AppleScript reports a permission error, a modal window sends
 * the user to the matching privacy pane or quits the app. On macOS major versions above 12, a
 * separate sharing script and window layout are used.
 */
using System.Reactive;
using System.Reactive.Linq;
using System.Reflection;
using SelmeNex.App.Interfaces;
using AppKit;
using CoreGraphics;
using Foundation;
using Rxns;
using Rxns.Hosting;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Interfaces;
using SelmeNex.App.Implementations;
using SelmeNex.Domain.Services.Application.Remote;

namespace SelmeNex.macOS.App;
/// <summary>
/// The only stored state is the UI thread wrapper. Every check is built fresh each time OnStart is
/// read, so reading it twice produces two separate chains.
/// </summary>
public class MacPermissionManager : IMacPermissionManager, IStartupAction, IDisposeOnCloseBrowser
{
    readonly IReplayUIThread _uiThread;
    public MacPermissionManager(IReplayUIThread uiThread)
    {
        _uiThread = uiThread;
    }

    /// <summary>
    /// Binds directly to Foundation's C function, which returns a handle to an NSArray of directory
    /// paths. EnsureAppInCorrectDir converts that handle into strings.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/Foundation.framework/Foundation", EntryPoint = "NSSearchPathForDirectoriesInDomains")]
    private static extern nint NSSearchPathForDirectoriesInDomains(nuint directory, nuint domainMask, bool expandTilde);

    /// <summary>
    /// True from macOS 13 onward. It selects the System Settings script, the shorter window and the
    /// "Settings" image and label names instead of the System Preferences ones.
    /// </summary>
    private bool _useAppleScriptForNewUI => NSProcessInfo.ProcessInfo.OperatingSystemVersion.Major > 12;
    public string Title => "Checking Application Permission...";
    public string FaileMessage => "Application Permission check is failed";
    public int Priority => 3;

    /// <summary>
    /// List of VNC server processes.
    /// </summary>
    readonly string[] _vncServerProcesses = new[] {
                                                      "com.realvnc.vncserver_service",
                                                      "com.realvnc.vncserver",
                                                      "com.realvnc.vncserver_agent",
                                                      "com.realvnc.vncserverui"
                                                  };

    /// <summary>
    /// This function  will start the Mac Permission  Manager. It calls ThrowIfVNCNotDisabled, UpdateDisableMacScreenLock andDisableScreenSharingSettings
    /// methods of the Mac Permission Manager sequentially.
    /// </summary>
    /// <value>IObservable of Unit</value>
    public IObservable<Unit> OnStart
    {
        get
        {
            // With the lockdown flag off, a single Unit is returned straight away and no step
            // runs, not even the Applications folder check.
            if (!ReplayApp.DEBUG_EnforceOsLockdowns)
            {
                Logger.LogDebug("Mac lockdowns disabled");
                return Unit.Default.ToObservable();
            }


            Logger.LogDebug($">> MacPermission - New UI: {_useAppleScriptForNewUI} - macOS Version: {NSProcessInfo.ProcessInfo.OperatingSystemVersion}");

            // The order matters: the folder check comes first, then VNC, then the screen lock,
            // then the three optional checks. The whole chain is given to InvokeOnUiThread under
            // the name "MacPermissionsLockdown".
            return _uiThread.InvokeOnUiThread("MacPermissionsLockdown",
            EnsureAppInCorrectDir().SelectMany(_ => ThrowIfVNCNotDisabled())
                                    .SelectMany(_ =>
                                    {
                                        // This flag is read again when the chain reaches this
                                        // step. The earlier check runs only when the property is
                                        // read.
                                        if (!ReplayApp.DEBUG_EnforceOsLockdowns)
                                            return Unit.Default.ToObservable();

                                        return UpdateDisableMacScreenLock(true);
                                    })
                                     .SelectMany(_ =>
                                     {
                                         // The last three steps run only when
                                         // FEATURE_AdditionalMacOSPermissions is on. Otherwise
                                         // each one passes a Unit straight through.
                                         if (ReplayApp.FEATURE_AdditionalMacOSPermissions)
                                             return DisableScreenSharingSettings();
                                         return Unit.Default.ToObservable();
                                     })
                                      .SelectMany(_ =>
                                      {
                                          if (ReplayApp.FEATURE_AdditionalMacOSPermissions)
                                              return CheckActiveScreenSharingOrQuit();
                                          return Unit.Default.ToObservable();
                                      })
                                       .SelectMany(_ =>
                                       {
                                           if (ReplayApp.FEATURE_AdditionalMacOSPermissions)
                                               return CheckIfRemoteLoginIsActiveOrQuit();
                                           return Unit.Default.ToObservable();
                                       }));
        }
    }

    /// <summary>
    /// This function will run the AppleScript that turns off the sharing settings and check for errors. If an error occurs, it throws an exception.
    /// </summary>
    /// <returns>IObservable of Unit</returns>
    public IObservable<Unit> DisableScreenSharingSettings()
    {
        // The script runs when the observable is subscribed. Its single Unit is emitted
        // synchronously, so the returned disposable has nothing to cancel.
        return Rxn.Create<Unit>(o =>
        {
            string scriptBlock;
            // This script finds checkboxes by their group and scroll area positions inside the
            // Sharing window. It unchecks Remote Management and Remote Login if they are on, and
            // checks Screen Sharing only after Remote Management reads as off. It then quits
            // System Settings.
            if (_useAppleScriptForNewUI)
            {
                scriptBlock = @"
tell application ""System Settings"" to activate
tell application ""System Events""
	tell process ""System Settings""
		delay 0.5
		click menu item ""Sharing"" of menu ""View"" of menu bar 1
		delay 1
		set sharingGroup to group 1 of group 2 of splitter group 1 of group 1 of window ""Sharing""
		
		set remoteManagementCheckbox to checkbox ""Remote Management"" of group 3 of scroll area 1 of sharingGroup
		if (value of remoteManagementCheckbox as boolean) then
			click remoteManagementCheckbox
			delay 0.2
		end if
		
		set remoteLoginCheckbox to checkbox ""Remote Login"" of group 3 of scroll area 1 of sharingGroup
		if (value of remoteLoginCheckbox as boolean) then
			click remoteLoginCheckbox
			delay 0.2
		end if
		
		if not (value of remoteManagementCheckbox as boolean) then
			set screenSharingCheckbox to checkbox ""Screen Sharing"" of group 1 of scroll area 1 of sharingGroup
			if (value of screenSharingCheckbox as boolean) then
				click screenSharingCheckbox
				delay 0.5
			end if
		end if
	end tell
end tell

tell application ""System Settings""
	delay 1
	quit
end tell
";
            }
            else
            {
                // This script walks every row of the Sharing table and unchecks any row named
                // Remote Login, Remote Management or Screen Sharing whose checkbox value is 1. It
                // then quits System Preferences.
                scriptBlock = @"tell application ""System Preferences"" to activate
 tell application ""System Events"" to tell process ""System Preferences""
 delay 1
 click menu item ""Sharing"" of menu ""View"" of menu bar 1
 delay 1
 repeat with theRow in every row of table 1 of scroll area 1 of group 1 of window ""Sharing""
 if value of UI element 2 of theRow is ""Remote Login"" then
 select theRow
 if value of checkbox 1 of theRow is 1 then click checkbox of theRow
 end if
 if value of UI element 2 of theRow is ""Remote Management"" then
 select theRow
 if value of checkbox 1 of theRow is 1 then click checkbox of theRow
 end if
if value of UI element 2 of theRow is ""Screen Sharing"" then
 select theRow
 if value of checkbox 1 of theRow is 1 then click checkbox of theRow
 end if
 end repeat
 delay 2
 end tell
 tell application ""System Preferences"" to quit";
            }
            
            var script = new NSAppleScript(scriptBlock);

            NSDictionary errorInfo;
            // On success errorInfo stays null, so the whole error branch below is skipped and the
            // step emits a Unit.
            script.ExecuteAndReturnError(out errorInfo);

            var isExecutionSuccess = true;

            // Any error first marks the run as failed. Only the specific codes below can turn it
            // back into a success.
            if (errorInfo != null)
            {
                isExecutionSuccess = false;
                // The AppleScript error number is read as a string, for example "-1743", and
                // compared as text below.
                var errorCode = errorInfo.ObjectForKey(new NSString("NSAppleScriptErrorNumber")).ToString();

                if (!string.IsNullOrWhiteSpace(errorCode))
                {

                    Logger.LogError($">> MacPermission - Disable Sharing Settings failed with errorcode {errorCode}");

                    isExecutionSuccess = false;
                    // These three codes are treated as permission problems rather than active
                    // sharing. Startup goes on, and ShowPreferenceAppWindow picks the
                    // Accessibility pane for -1719 and -10006 and the Automation pane for -1743.
                    if (errorCode.Equals("-1719") ||
                        errorCode.Equals("-10006") ||
                        errorCode.Equals("-1743"))
                    {
                        isExecutionSuccess = true;
                        // On major version 13 no window is shown, so startup continues without
                        // asking for permission.
                        if (NSProcessInfo.ProcessInfo.OperatingSystemVersion.Major != 13)
                            ShowPreferenceAppWindow(errorCode);
                    }
                    else if (errorCode.Equals("-128"))//cancel action by VNC
                    {
                        isExecutionSuccess = true;
                        throw new Exception("This application has detected that this computer has an active screen sharing session or remote session.\n" +
                            "Please terminate it and restart the application. (147)");
                    }

                }
            }
            // Reached for any other error code, or when the error number is blank. In both cases
            // the (153) message is thrown.
            if (!isExecutionSuccess)
            {
                throw new Exception("This application has detected that this computer has an active screen sharing session or remote session.\n" +
                            "Please terminate it and restart the application. (153)");
            }
            Logger.LogDebug($">> MacPermission - DisableScreenSharingSettings done.");

            o.OnNext(Unit.Default);
            o.OnCompleted();
            return System.Reactive.Disposables.Disposable.Empty;
        });
    }

    /// <summary>
    /// Part of the chain only, so it can fail the startup through the exception below.
    /// </summary>
    private IObservable<Unit> EnsureAppInCorrectDir()
    {
        return Rxn.DfrCreate(() =>
        {
            if (ReplayApp.DEBUG_EnforceOsLockdowns)
            {
                // Asks for Applications directories in every domain with tildes expanded, for
                // example /Applications and the user's ~/Applications.
                nint pathsHandle = NSSearchPathForDirectoriesInDomains((nuint)NSSearchPathDirectory.ApplicationDirectory, (nuint)NSSearchPathDomain.All, true);
                var paths = NSArray.StringArrayFromHandle(pathsHandle);

                // Exact string comparison against the bundle's parent folder.
                // /Applications/App.app passes, but /Applications/Tools/App.app has parent
                // /Applications/Tools and fails.
                if (!paths.Any(a => a.Equals(Path.GetDirectoryName(NSBundle.MainBundle.BundlePath))))
                {
                    throw new Exception($"{ReplayAppConstants.ApplicationName} Not in Applications Folder!. {ReplayAppConstants.ApplicationName} has to be placed in the Applications folder in order for all features to work correctly."
                                    + Environment.NewLine + $"Move the '{ReplayAppConstants.ApplicationName}' app to your Applications folder and make sure that you don't have any other versions of {ReplayAppConstants.ApplicationName} installed on your system." + Environment.NewLine
                                    + $"{ReplayAppConstants.ApplicationName} will quit now.");
                }
            }

            return Unit.Default;
        });
    }

    /// <summary>
    /// This function will check for the connections and quit if there is an active Screen sharing connection.
    /// </summary>
    /// <returns>IObservable of Unit</returns>
    private IObservable<Unit> CheckActiveScreenSharingOrQuit()
    {
        return Rxn.DfrCreate(() =>
        {
            // pgrep exits with a nonzero status when no screensharingd process matches. The shell
            // script then fails, so the result is null and nothing is thrown.
            var script = new NSAppleScript(@"do shell script ""pgrep screensharingd""");

            NSDictionary errorInfo;
            var result = script.ExecuteAndReturnError(out errorInfo);

            if (result != null)
            {
                // When pgrep finds a match, a descriptor comes back, and any TypeCodeValue above
                // zero throws the (215) message.
                var errorCode = result?.TypeCodeValue;
                if (errorCode.HasValue &&
                    errorCode.Value > 0)
                {
                    throw new Exception("This application has detected that this computer has an active screen sharing session or remote session.\n" +
                            "Please terminate it and restart the application. (215)");
                }
            }

            Logger.LogDebug($">> MacPermission - CheckActiveScreenSharingOrQuit done.");
            return Unit.Default;
        });
    }

    /// <summary>
    /// This function will show a window asking the user to grant access to this application in the system preferences
    /// </summary>
    /// <param name="errorCode">errorCode to check the condition in the method</param>
    private void ShowPreferenceAppWindow(string errorCode)
    {
        // Example: on the newer UI the window is 700 by 440 and uses "Settings"; on the older UI
        // it is 700 by 540 and uses "Preferences".
        var appName = _useAppleScriptForNewUI ? "Settings" : "Preferences";
        var height = _useAppleScriptForNewUI ? 100 : 0;
        var frame = new CGRect(0, 0, 700, 540 - height);
        var window = new NSWindow();
        window.SetFrame(frame, true);
        // A style mask of 0 gives a borderless window, and the ScreenSaver level keeps it above
        // ordinary windows.
        window.StyleMask = 0;
        window.Center();
        window.Level = NSWindowLevel.ScreenSaver;
        window.MakeKeyAndOrderFront(null);
        // Positions are measured up from the bottom. With a height of 540, the heading sits at y
        // 460, the instruction at 430 and the buttons at 390.
        var textView = new NSTextView(new CoreGraphics.CGRect(frame.Width / 9, frame.Height - 80, frame.Width, 20))
        {
            Value = $"{ReplayAppConstants.ApplicationName} would like to control the computer using accessibility features.",
            TextColor = NSColor.Black,
            Font = NSFont.BoldSystemFontOfSize(14),
        };
        var instructionView = new NSTextView(new CoreGraphics.CGRect(frame.Width / 4.1, frame.Height - 110, frame.Width, 20))
        {
            Value = $"Grant access to this application in System {appName}.",
            TextColor = NSColor.Black,
            Font = NSFont.SystemFontOfSize(13),
        };

        var buttonpreferences = CreateButton($"Open System {appName}");

        buttonpreferences.Frame = new CoreGraphics.CGRect(frame.Width / 4, frame.Height - 150, 185, 40);
        buttonpreferences.Font = NSFont.SystemFontOfSize(13);
        buttonpreferences.Activated += (sender, e) =>
        {
            Rxn.Create(() =>
            {
                NSString url;
                // The same code split as the image choice below: -10006 and -1719 open the
                // Accessibility pane, and every other code opens the Automation pane.
                if (errorCode.Equals("-10006") || errorCode.Equals("-1719"))
                    url = new NSString("x-apple.systempreferences:com.apple.preference.security?Privacy_Accessibility");
                else
                    url = new NSString("x-apple.systempreferences:com.apple.preference.security?Privacy_Automation");
                NSWorkspace.SharedWorkspace.OpenUrl(new NSUrl(url));
                // The app exits right after the pane opens, so the user must start it again once
                // access is granted.
                ReplayApp.Exit();
            })
             .Until();
        };

        var buttonQuit = CreateButton($"Quit {ReplayAppConstants.ApplicationName}");

        // The quit button is placed right after the first one: x = 700 / 4 + 185 = 360.
        buttonQuit.Frame = new CoreGraphics.CGRect(frame.Width / 4 + buttonpreferences.Frame.Width, frame.Height - 150, 150, 40);
        buttonQuit.Font = NSFont.SystemFontOfSize(13);
        buttonQuit.Activated += (sender, e) =>
        {
            Rxn.Create(() =>
            {
                ReplayApp.Exit();
            })
             .Until();
        };

        // The image bottom comes to -10 in both layouts, 540 - 550 + 0 and 440 - 550 + 100. Only
        // its height changes, 400 versus 300.
        var imageview = new NSImageView(new CoreGraphics.CGRect(0, frame.Height - 550 + height, frame.Width - 8, 400 - height))
        {
            ImageScaling = NSImageScale.ProportionallyDown,
        };

        NSShadow shadow = new NSShadow();

        shadow.ShadowOffset = new CoreGraphics.CGSize(0f, 1f);
        shadow.ShadowColor = NSColor.Black;
        shadow.ShadowBlurRadius = 8;

        imageview.WantsLayer = true;
        imageview.Shadow = shadow;

        var assembly = typeof(MacBrowserHost).GetTypeInfo().Assembly;

        System.IO.Stream? stream;
        // Builds the resource name from the UI variant and the error, for example
        // "SelmeNex.macOS.Resources.SettingsAuto.png" for -1743 on the newer UI.
        if (errorCode.Equals("-1719") ||
            errorCode.Equals("-10006"))
            stream = assembly.GetManifestResourceStream("SelmeNex.macOS.Resources." + appName + "Acce.png");
        else
            stream = assembly.GetManifestResourceStream("SelmeNex.macOS.Resources." + appName + "Auto.png");
        // The stream is disposed once the image has been loaded from it.
        using (stream) imageview.Image = NSImage.FromStream(stream);


        // Despite its name, stackView is a plain NSView that holds every control. It becomes the
        // document view of a scroll view with no vertical scroller.
        var stackView = new NSView(frame);
        var scroll = new NSScrollView(frame);
        scroll.HasHorizontalRuler = false;
        scroll.HasVerticalScroller = false;

        stackView.AddSubview(textView);
        stackView.AddSubview(instructionView);
        stackView.AddSubview(buttonpreferences);
        stackView.AddSubview(buttonQuit);
        stackView.AddSubview(imageview);
        scroll.DocumentView = stackView;
        textView.BackgroundColor = instructionView.BackgroundColor = NSColor.FromRgb(227, 227, 227);
        scroll.BackgroundColor = NSColor.FromRgb(227, 227, 227);
        window.ContentView.AddSubview(scroll);
        // Runs a modal session for this window on the calling thread. The buttons end it by
        // calling ReplayApp.Exit.
        NSApplication.SharedApplication.RunModalForWindow(window);
    }

    /// <summary>
    /// This function will create a button for an appwindow
    /// </summary>
    /// <param name="title">String title to binf the title with the button</param>
    /// <returns></returns>
    private NSButton CreateButton(string title)
    {
        // SizeToFit gives a natural size, but both callers then replace Frame with fixed bounds.
        var button = new NSButton
        {
            Title = title,
            BezelStyle = NSBezelStyle.Rounded
        };
        button.SizeToFit();
        return button;
    }

    /// <summary>
    /// This function will check for the VNC Prosesses and quit the replay if there any VCN activity on the computer.
    /// </summary>
    /// <returns>IObservable of Unit</returns>
    private IObservable<Unit> ThrowIfVNCNotDisabled()
    {
        return Rxn.DfrCreate(() =>
        {
            var isProcessFound = false;
            // Every running app is scanned before deciding. A single exception covers any number
            // of matches.
            var processes = NSWorkspace.SharedWorkspace.RunningApplications;

            foreach (var runningApplication in processes)
            {
                // The match is a substring test, so "com.realvnc.vncserver" also matches
                // "com.realvnc.vncserverui" and "com.realvnc.vncserver_agent".
                if (runningApplication is not null &&
                    !string.IsNullOrWhiteSpace(runningApplication.BundleIdentifier) &&
                    _vncServerProcesses.Any(str => runningApplication.BundleIdentifier.Contains(str)))
                {
                    isProcessFound = true;
                }
            }


            if (isProcessFound)
            {
                throw new Exception($"{ReplayAppConstants.ApplicationName} app has detected that VNC Server is running in the background." +
                            Environment.NewLine + "Please terminate or stop VNC Server before starting " +
                            $"{ReplayAppConstants.ApplicationName} app again.");
            }
            return Unit.Default;
        });
    }


    /// <summary>
    /// This function will check for connections and quit the application if there is an active remote login.
    /// </summary>
    /// <returns>IObservable of Unit</returns>
    private IObservable<Unit> CheckIfRemoteLoginIsActiveOrQuit()
    {
        return Rxn.DfrCreate(() =>
        {
            // pgrep succeeds only when at least one sshd process matches. In that case errorInfo
            // stays null and the (396) message is thrown. With no match, the script fails and
            // startup continues.
            var script = new NSAppleScript(@"do shell script ""pgrep sshd""");

            NSDictionary errorInfo;
            script.ExecuteAndReturnError(out errorInfo);

            if (errorInfo is null)
            {
                throw new Exception("This application has detected that this computer has an active screen sharing session or remote session.\n" +
                        "Please terminate it and restart the application. (396)");
            }

            return Unit.Default;
        });
    }

    /// <summary>
    /// This function will update the screen lock in a mac device to prevent or allow the scrreen to lock 
    /// </summary>
    /// <param name="isDisable">boolean to toggle between willing the mac screen</param>
    /// <returns>IObservable of Unit</returns>
    private IObservable<Unit> UpdateDisableMacScreenLock(bool isDisable)
    {
        return Rxn.DfrCreate(() =>
        {
            // true writes DisableScreenLockImmediate as YES, and false writes it as NO, to the
            // loginwindow defaults domain.
            var script = new NSAppleScript(@"do shell script ""defaults write com.apple.loginwindow DisableScreenLockImmediate -bool " + (isDisable ? " YES" : " NO") + "\"");

            NSDictionary errorInfo;
            script.ExecuteAndReturnError(out errorInfo);

            // A failure here does not throw. It logs the error and shows the permission window,
            // and the step still emits a Unit.
            if (errorInfo != null)
            {
                var errorCode = errorInfo.ObjectForKey(new NSString("NSAppleScriptErrorNumber")).ToString();

                if (!string.IsNullOrWhiteSpace(errorCode))
                {
                    Logger.LogError($">> MacPermission - Failed to disable screen lock with errorcode {errorCode}");
                    ShowPreferenceAppWindow(errorCode);
                }
            }
            return Unit.Default;
        });
    }

    public ReplayComponentType ShutdownSequence => ReplayComponentType.None;

    /// <summary>
    /// This function will dispose the locking of the mac screen once the disposal is called.
    /// </summary>
    public void Dispose()
    {
        // Dispose runs the same defaults write with NO through Until. Because an error opens
        // ShowPreferenceAppWindow, a failure at this point can still show the modal window.
        Logger.LogDebug("Reenabling screen lock feature");

        // disable mac screen lockdown
        UpdateDisableMacScreenLock(false).Until();
    }
}
