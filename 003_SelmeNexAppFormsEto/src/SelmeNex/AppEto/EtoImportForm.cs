/*
 * Lets the user pick a zip package and a password, then runs the import workflow on a new thread
 * while a progress bar follows its reports. A single button both starts and cancels: the
 * workflow's IsBusy flag decides which, and the button's caption switches to the cancel title
 * while the other inputs are locked. Progress updates and the finish step are marshalled to the UI
 * thread. A null import result unlocks the inputs, success sets the workflow's Result to OK and
 * closes the dialog, and an exception shows an alert. While IsBusy is true, every attempt to close
 * the dialog is refused.
 */
using Autofac;
using Eto.Drawing;
using Eto.Forms;
using SelmeNex.AppForms;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using Rxns;
using Rxns.Interfaces;
using System;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Reactive.Concurrency;

namespace SelmeNex.AppEto
{
    public class EtoImportForm : Dialog
    {
        private readonly IImportWorkflow _workflow;
        private readonly IReplayAppConsts _consts;
        private readonly IReplayUIDialogFactory _dialogs;
        private readonly IReplayUIThread _uiThread;

        private Button ImportBtn;
        private ProgressBar ProgressBar;
        public PasswordBox PasswordTextBox;
        private Label PasswordLabel;
        private Button PathSelectBtn;
        public TextBox PathTextBox;
        private Label PathLabel;

        public EtoImportForm(IImportWorkflow workflow, IReplayAppConsts consts, IReplayUIDialogFactory dialogs, IReplayUIThread uiThread)
        {
            _workflow = workflow;
            _consts = consts;
            _dialogs = dialogs;
            _uiThread = uiThread;
            InitializeComponent();
        }


        private void InitializeComponent()
        {
            this.AllowDrop = false;
            this.ImportBtn = new Eto.Forms.Button();
            this.ProgressBar = new Eto.Forms.ProgressBar();
            this.PasswordTextBox = new Eto.Forms.PasswordBox();
            this.PasswordLabel = new Eto.Forms.Label();
            this.PathSelectBtn = new Eto.Forms.Button();
            this.PathTextBox = new Eto.Forms.TextBox();
            this.PathLabel = new Eto.Forms.Label();
            this.SuspendLayout();
            // 
            // ImportProfileDialog
            // 
            this.Size = new Eto.Drawing.Size(432, 209);
          
            
            // 
            // ImportBtn
            // 
            Eto.Forms.PixelLayout pixelLayout1 = new Eto.Forms.PixelLayout();
            pixelLayout1.Add(this.ImportBtn, 315, 123);
            this.ImportBtn.Size = new Eto.Drawing.Size(75, 25);
            this.ImportBtn.TabIndex = 17;
            this.ImportBtn.Text = "Import";

            this.ImportBtn.Click += (object sender, EventArgs args) => StartStopImport().CatchAndLogErrors();

            // 
            // ProgressBar
            // 
            pixelLayout1.Add(this.ProgressBar, 12, 124);
            this.ProgressBar.Size = new Eto.Drawing.Size(293, 23);
            this.ProgressBar.TabIndex = 16;
            // 
            // PasswordTextBox
            // 
            pixelLayout1.Add(this.PasswordTextBox, 13, 79);
            this.PasswordTextBox.PasswordChar = '•';
            this.PasswordTextBox.Size = new Eto.Drawing.Size(183, 20);
            this.PasswordTextBox.TabIndex = 13;
            // 
            // PasswordLabel
            // 
            pixelLayout1.Add(this.PasswordLabel,12, 62);
            this.PasswordLabel.Size = new Eto.Drawing.Size(53, 13);
            this.PasswordLabel.TabIndex = 12;
            this.PasswordLabel.Text = "Password";
            // 
            // PathSelectBtn
            // 
            pixelLayout1.Add(this.PathSelectBtn, 354, 28);
            this.PathSelectBtn.Size = new Eto.Drawing.Size(36, 22);
            this.PathSelectBtn.TabIndex = 11;
            this.PathSelectBtn.Text = "…";
            this.PathSelectBtn.Click += (object sender, EventArgs args) => PromptForPath();
            // 
            // PathTextBox
            // 
            pixelLayout1.Add(this.PathTextBox, 12, 29);
            this.PathTextBox.ReadOnly = true;
            this.PathTextBox.Size = new Eto.Drawing.Size(332, 20);
            this.PathTextBox.TabIndex = 10;
            // 
            // PathLabel
            // 
            pixelLayout1.Add(this.PathLabel, 13, 13);
            this.PathLabel.Size = new Eto.Drawing.Size(96, 13);
            this.PathLabel.TabIndex = 9;
            this.PathLabel.Text = "Select Prepare File";
          
            this.Closing += ImportProfileDialog_FormClosing;

            this.ResumeLayout();

            this.Title = "Prepare from a File";
            this.Content = pixelLayout1;
        }

        /// <summary>
        /// This vetoes every close, whether it comes from the user or from code, for as long as
        /// _workflow.IsBusy is true.
        /// </summary>
        private void ImportProfileDialog_FormClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = _workflow.IsBusy;
        }

        /// <summary>
        /// Passing false locks the path and password and turns the import button into a cancel
        /// button; passing true restores them. The button's first caption is the literal set in
        /// InitializeComponent, and later captions come from _consts.
        /// </summary>
        private void ToggleControls(bool isEnabled)
        {
            PathSelectBtn.Enabled = isEnabled;
            PasswordTextBox.Enabled = isEnabled;
            ImportBtn.Text = isEnabled ? _consts.ImportBtnTitle : _consts.CancelBtnTitle;
        }

        /// <summary>
        /// WaitR blocks the calling UI thread until the file dialog returns, and the value it
        /// yields is written to the read-only path box without any check.
        /// </summary>
        public void PromptForPath()
        {
            var path = _dialogs
                .ShowOpenFile("Testpackages", new string[] { ".zip" }, this)
                .WaitR();
            PathTextBox.Text = path;
        }


        /// <summary>
        /// When the workflow is idle, this locks the controls, sets the progress range to 0–100 and
        /// returns work scheduled on NewThreadScheduler, so its WaitR calls block a worker thread
        /// rather than the UI thread. When the workflow is busy, the returned observable wraps a
        /// CancelImport call. The click handler subscribes to whichever observable comes back.
        /// </summary>
        public IObservable<Unit> StartStopImport()
        {
            Logger.LogDebug($"looking at import info");
            // The password is trimmed and encrypted, and both inputs are read here on the calling
            // thread before any background work starts.
            var pass = EncryptionProvider.GetEncryptedValue(PasswordTextBox.Text.Trim());
            
            var importZip = PathTextBox.Text;

            if (!_workflow.IsBusy)
            {
                ToggleControls(false);
                ProgressBar.MinValue = 0;
                ProgressBar.MaxValue = 100;

                return Observable.Start(() =>
                        {
                            try
                            {
                                // Each progress value is posted to the UI thread without waiting
                                // for it, so the import is never held up by UI updates.
                                Action<int> ProgressUpdated = (p) =>
                                         _uiThread.InvokeOnUiThread("Progress", () => ProgressBar.Value = p).CatchAndLogErrors();

                                // A refused import (no path, or one already running) answers null: the form stays open.
                                if (_workflow.StartImport(importZip, pass, ProgressUpdated)
                                           .WaitR() == null)
                                {
                                    _uiThread.InvokeOnUiThread("ImportRefused", () => ToggleControls(true)).WaitR();
                                    return;
                                }

                                // Success is recorded on the workflow's Result, not on this
                                // dialog.
                                _workflow.Result = AppDialogResult.OK;
                                
                                _uiThread.InvokeOnUiThread("ImportFinish", () =>
                                {
                                    ToggleControls(true);
                                    this.Close();

                                }).WaitR();


                            }
                            catch (Exception ex)
                            {
                                // The alert is shown and awaited on the UI thread. Unlike the
                                // refused path, this branch does not call ToggleControls.
                                _uiThread.InvokeOnUiThread("ImportError", () =>
                                        _dialogs.ShowAlert(_consts.MsgText_ImportFailed.FormatWith(ex), _consts.MsgTitle_ImportFailed).WaitR()).WaitR();
                            }
                        }, NewThreadScheduler.Default
                        );
            }
            else
            {
                return Rxn.Create(() =>
                {
                    _workflow.CancelImport();
                    return Unit.Default;
                });
            }
        }



    }
}
