using AppKit;
using Autofac;
using SelmeNex.App;
using SelmeNex.AppForms.Eto;
using SelmeNex.Domain.Interface;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.macOS.App;

namespace SelmeNex.macOS
{
  /// <summary>
  /// Starts the macOS app: the main window with its web view, the replay workflow with the Eto
  /// and Mac modules on its own thread, then the main loop until the app terminates.
  /// </summary>
  public static class MacReplayApp
  {
    public static void Run(string[] args) => Run(args, new ReplayConsts());

    /// <summary>
    /// The consts give the working directories, where the log (replay.log) and data are kept.
    /// </summary>
    public static void Run(string[] args, IReplayAppConsts consts)
    {
      consts.args = args;

      NSApplication.Init();
      // The app menu a storyboard would give; lockdown disables its quit item.
      var appMenu = new NSMenuItem("Secure Exam Client") { Submenu = new NSMenu("Secure Exam Client") };
      appMenu.Submenu.AddItem(new NSMenuItem("Quit Secure Exam Client"));
      NSApplication.SharedApplication.Menu = new NSMenu();
      NSApplication.SharedApplication.Menu.AddItem(appMenu);
      Eto.Platform.Initialize(new Eto.Mac.Platform());
      ReplayApp.Platform = ReplayPlatform.MacOS;
      // The app's own settings file; a missing one is written with the defaults.
      ReplayAppWorkflow.ApplyConfigurationToReplayApp(ReplayAppConfig.Detect(Path.Combine(consts.AppWorkingDirectory, "replay.json")));

      var viewController = new ViewController();
      NSApplication.SharedApplication.Delegate = new AppDelegate();

      // EtoModule goes first, so MacModule's registrations of the same dialogs win.
      ReplayAppBridge.Run(consts, cb =>
      {
        cb.RegisterModule(new EtoModule());
        cb.RegisterModule(new MacModule());
        cb.RegisterInstance(viewController.WebView).ExternallyOwned();
        cb.RegisterInstance(viewController).As<IKeyCombinationsProvider>().ExternallyOwned();
      }).CatchAndLogErrors();

      NSApplication.Main(args);
    }
  }
}
