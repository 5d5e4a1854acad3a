// Stand-in Eto platform (no Eto platform is served for Linux here): message boxes and file/folder dialogs wait for a caller's answer.
//
// How a caller answers them: there is no user, so MessageBox.Show, OpenFileDialog.ShowDialog and
// SelectFolderDialog.ShowDialog each open a PendingPrompt and, like a real modal, wait on the main
// thread, running the main queue, until it is answered (or NSApplication stops running, which
// answers Cancel, or No / Ok when those are the only buttons). A caller sees it through
// PendingPrompt.Opened (raised on the showing thread), PendingPrompt.Waiting or
// PendingPrompt.WaitForNext, and calls Answer(result), from any thread. For a file or folder
// dialog, set its FileName / Directory through Dialog first, then answer Ok.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Eto.Forms;

namespace Eto.Mac.Forms
{
    public class PendingPrompt
    {
        private static readonly List<PendingPrompt> _waiting = new List<PendingPrompt>();
        private readonly ManualResetEventSlim _answered = new ManualResetEventSlim(false);

        public PendingPrompt(CommonDialog dialog, string text, string caption, MessageBoxButtons buttons, MessageBoxType type, MessageBoxDefaultButton defaultButton)
        {
            Dialog = dialog;
            Text = text;
            Caption = caption;
            Buttons = buttons;
            Type = type;
            DefaultButton = defaultButton;
        }

        /// <summary>
        /// Raised when a prompt opens, before the showing thread starts waiting.
        /// </summary>
        public static event Action<PendingPrompt> Opened;

        /// <summary>
        /// The prompts not answered yet, oldest first.
        /// </summary>
        public static PendingPrompt[] Waiting
        {
            get
            {
                lock (_waiting)
                {
                    return _waiting.ToArray();
                }
            }
        }

        /// <summary>
        /// The OpenFileDialog or SelectFolderDialog being shown; null for a message box.
        /// </summary>
        public CommonDialog Dialog { get; }

        /// <summary>
        /// The message box text, or the dialog's title.
        /// </summary>
        public string Text { get; }

        public string Caption { get; }

        public MessageBoxButtons Buttons { get; }

        public MessageBoxType Type { get; }

        public MessageBoxDefaultButton DefaultButton { get; }

        public DialogResult Result { get; private set; }

        /// <summary>
        /// The oldest unanswered prompt, waiting up to the timeout for one to open; null if none did.
        /// </summary>
        public static PendingPrompt WaitForNext(TimeSpan timeout)
        {
            var until = DateTime.UtcNow + timeout;
            while (true)
            {
                var next = Waiting.FirstOrDefault();
                if (next != null || DateTime.UtcNow >= until)
                {
                    return next;
                }
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Answers the prompt; the first answer wins.
        /// </summary>
        public void Answer(DialogResult result)
        {
            lock (_waiting)
            {
                if (_answered.IsSet)
                {
                    return;
                }
                Result = result;
                _waiting.Remove(this);
                _answered.Set();
            }
            MainLoop.Wake();
        }

        /// <summary>
        /// Opens the prompt and waits, running the main queue, until it is answered or the app quits.
        /// </summary>
        internal DialogResult Show()
        {
            lock (_waiting)
            {
                _waiting.Add(this);
            }
            Opened?.Invoke(this);
            MainLoop.RunUntil(() => _answered.IsSet);
            Answer(CancelResult());
            return Result;
        }

        private DialogResult CancelResult()
        {
            if (Dialog == null && Buttons == MessageBoxButtons.OK)
            {
                return DialogResult.Ok;
            }
            if (Dialog == null && Buttons == MessageBoxButtons.YesNo)
            {
                return DialogResult.No;
            }
            return DialogResult.Cancel;
        }
    }
}
