// Stand-in Eto platform (no Eto platform is served for Linux here): the application posts to and runs the app's one main-thread queue (MainLoop).
using System;
using System.ComponentModel;
using AppKit;
using Eto.Forms;

namespace Eto.Mac.Forms
{
    /// <summary>
    /// Invoke/AsyncInvoke go to the main queue that stubs/macOS NSApplication runs, so Eto and
    /// AppKit code share one UI thread. Run is NSApplication.Main (the calling thread becomes the
    /// main thread) until Quit; Attach joins a queue that NSApplication.Main already runs.
    /// </summary>
    public class ApplicationHandler : WidgetHandler, Application.IHandler
    {
        public bool QuitIsSupported
        {
            get { return true; }
        }

        public Keys CommonModifier
        {
            get { return Keys.Application; }
        }

        public Keys AlternateModifier
        {
            get { return Keys.Alt; }
        }

        public string BadgeLabel { get; set; }

        public bool IsActive
        {
            get { return true; }
        }

        public Theme Theme { get; set; }

        /// <summary>
        /// The last URL given to Open; nothing is launched.
        /// </summary>
        public string OpenedUrl { get; private set; }

        public void Attach(object context)
        {
        }

        public void Run()
        {
            GetCallback<Application.ICallback>()?.OnInitialized((Application)Widget, EventArgs.Empty);
            var mainForm = ((Application)Widget).MainForm;
            if (mainForm != null && !mainForm.Visible)
            {
                mainForm.Show();
            }
            NSApplication.Main(new string[0]);
        }

        /// <summary>
        /// Raises Terminating (which may cancel), then asks NSApplication to terminate (its delegate
        /// may refuse).
        /// </summary>
        public void Quit()
        {
            var args = new CancelEventArgs();
            GetCallback<Application.ICallback>()?.OnTerminating((Application)Widget, args);
            if (!args.Cancel)
            {
                NSApplication.SharedApplication.Terminate(NSApplication.SharedApplication);
            }
        }

        public void Open(string url)
        {
            OpenedUrl = url;
        }

        public void Invoke(Action action)
        {
            MainLoop.Send(action);
        }

        /// <summary>
        /// An exception from the posted action is reported through Application.UnhandledException.
        /// </summary>
        public void AsyncInvoke(Action action)
        {
            MainLoop.Post(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    GetCallback<Application.ICallback>()?.OnUnhandledException((Application)Widget, new UnhandledExceptionEventArgs(ex, false));
                }
            });
        }

        public void OnMainFormChanged()
        {
        }

        public void Restart()
        {
            throw new NotSupportedException("The stand-in platform cannot restart the process.");
        }

        public void RunIteration()
        {
            MainLoop.RunIteration();
        }
    }
}
