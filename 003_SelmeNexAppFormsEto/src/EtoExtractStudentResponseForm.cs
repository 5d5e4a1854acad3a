/*
 * Collects a 16-character session token and a destination folder, then runs the student-response
 * extract workflow. The controls unlock in stages. A non-blank token enables the location
 * controls. A location, typed or picked, reveals a warning section with an agreement checkbox and
 * enlarges the form. Checking the box enables Extract unless a connection error is showing.
 * Extract checks its inputs, disables both buttons and hands the workflow's ExtractError values to
 * a UI-thread handler, which either shows a message and re-enables the buttons or sets Result and
 * closes. If the browser was on the index page when the dialog opened, it is moved to the startup
 * address and sent back to the index page on close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SelmeNex.AppForms;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using Rxns;
using Autofac;
using SelmeNex.Domain.Interfaces.Remote;
using Eto.Drawing;
using Eto.Forms;
using SelmeNex.Domain.Services.Browser;
using Rxns.Interfaces;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive;

namespace SelmeNex.AppForms.Eto
{
    public class EtoExtractStudentResponseForm : Dialog
    {
        private Label agreementMsgRequired;
        private Label connectMsgError;
        private Label ssTokenLb;
        private TextBox ssTokenTextBox;
        private Label ssTokenMsgError;
        private Label pathLb;
        private TextBox pathTextBox;
        private Button pathSelectBtn;
        private Label pathMsgError;
        private Button cancelBtn;
        private Button extractBtn;
        private Label warningLb;
        private Label warningMsgLb;
        private CheckBox agreeCb;

        private readonly IReplayAppConsts _consts;
        private readonly IExtractWorkflow _workflow;
        private readonly IReplayUIThread _uiThread;
        private readonly IBrowserApiHost _browser;
        private readonly IReplayApp _replayApp;

        /// <summary>
        /// Set only by OnShown; OnClosed reads it to decide whether to send the browser back to the
        /// index page.
        /// </summary>
        public bool _wasOnIndexPage;
        /// <summary>
        /// Cancel comes from the Cancel button, zip failures and the Until handler, and OK from an
        /// ExtractError.None result. Closing the window any other way leaves the default value.
        /// </summary>
        public AppDialogResult Result { get; set; }

        public EtoExtractStudentResponseForm(IReplayAppConsts consts, IExtractWorkflow workflow, IReplayUIThread uiThread,  IBrowserApiHost browser, IReplayApp replayApp)
        {
            _consts = consts;
            _workflow = workflow;
            _uiThread = uiThread;
            _browser = browser;
            _replayApp = replayApp;

            InitializeComponent();
            this.Topmost = true;

        }


        protected override void OnShown(EventArgs e)
        {
            // Only when the browser shows the index page is it moved to the startup address; the
            // extract button is enabled once that navigation emits, if the agreement box is checked.
            if (_browser.Address.Value() == _consts.IndexHtml)
            {
                _wasOnIndexPage = true;
                //We're on the index page so we dont have a session token.
                _browser.NavigateTo(_replayApp.StartupUrl())
                    .Do(_ => {
                        // Checked is a nullable bool, so GetValueOrDefault treats the
                        // indeterminate state as unchecked.
                        extractBtn.Enabled = agreeCb.Checked.GetValueOrDefault();
                    }).CatchAndLogErrors();

            }

            base.OnShown(e);
        }

        /// <summary>
        /// The return navigation runs however the dialog was closed: Cancel, an extract result, an
        /// error or the window's own close box.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (_wasOnIndexPage)
            {
                _browser.NavigateTo(_consts.IndexHtml).CatchAndLogErrors();
            }
            base.OnClosed(e);
        }

        /// <summary>
        /// Builds the compact 466x191 layout. The warning label, warning text and agreement
        /// checkbox start hidden, and Cancel and Extract sit at y=122. The path box, folder button
        /// and Extract start disabled. The Cancel handler logs, sets Result to Cancel and closes.
        /// </summary>
        private void InitializeComponent()
        {
            this.agreementMsgRequired = new Label();
            this.connectMsgError = new Label();
            this.ssTokenLb = new Label();
            this.ssTokenTextBox = new TextBox();
            this.ssTokenMsgError = new Label();
            this.pathLb = new Label();
            this.pathTextBox = new TextBox();
            this.pathMsgError = new Label();
            this.pathSelectBtn = new Button();
            this.cancelBtn = new Button();
            this.extractBtn = new Button();
            this.warningLb = new Label();
            this.warningMsgLb = new Label();
            this.agreeCb = new CheckBox();
            this.SuspendLayout();

            global::Eto.Forms.PixelLayout pixelLayout1 = new global::Eto.Forms.PixelLayout();

            // 
            // ssTokenLb
            // 
            pixelLayout1.Add(this.ssTokenLb, 12, 22);
            this.ssTokenLb.Size = new global::Eto.Drawing.Size(86, 20);
            this.ssTokenLb.TabIndex = 0;
            this.ssTokenLb.Text = "Session Token";
            // 
            // ssTokenTextBox
            // 
            pixelLayout1.Add(this.ssTokenTextBox, 110, 21);
            this.ssTokenTextBox.Size = new global::Eto.Drawing.Size(320, 23);
            this.ssTokenTextBox.TabIndex = 1;
            this.ssTokenTextBox.TextChanged += new System.EventHandler<System.EventArgs>(this.ssTokenTextBox_TextChanged);
            // 
            // ssTokenMsgError
            // 
            pixelLayout1.Add(this.ssTokenMsgError,110, 49);
            this.ssTokenMsgError.TextColor = Colors.Red;
            this.ssTokenMsgError.Size = new global::Eto.Drawing.Size(345, 36);

            // 
            // pathLb
            // 
            pixelLayout1.Add(this.pathLb, 12, 76);
            this.pathLb.Size = new global::Eto.Drawing.Size(53, 20);
            this.pathLb.TabIndex = 2;
            this.pathLb.Text = "Location";
            // 
            // pathTextBox
            // 
            pixelLayout1.Add(this.pathTextBox, 110, 75);
            this.pathTextBox.Size = new global::Eto.Drawing.Size(244, 23);
            this.pathTextBox.TabIndex = 3;
            this.pathTextBox.Enabled = false;
            this.pathTextBox.TextChanged += new System.EventHandler<System.EventArgs>(this.pathTextBox_TextChanged);
            // 
            // pathMsgError
            // 
            pixelLayout1.Add(this.pathMsgError, 110, 104);
            this.pathMsgError.TextColor = global::Eto.Drawing.Colors.Red;
            this.pathMsgError.Size = new global::Eto.Drawing.Size(320, 18);
         

            // 
            // pathSelectBtn
            // 
            pixelLayout1.Add(this.pathSelectBtn, 357, 80);
            this.pathSelectBtn.Size = new global::Eto.Drawing.Size(75, 23);
            this.pathSelectBtn.TabIndex = 4;
            this.pathSelectBtn.Text = _consts.SelectBtnTitle;
            this.pathSelectBtn.Enabled = false;
            this.pathSelectBtn.Click += new System.EventHandler<System.EventArgs>(this.pathSelectBtn_Click);
            // 
            // warningLb
            // 
            pixelLayout1.Add(this.warningLb, 12, 120);
            this.warningLb.Size = new global::Eto.Drawing.Size(55, 15);
            this.warningLb.TabIndex = 5;
            this.warningLb.Text = "Warning";
            this.warningLb.Visible = false;
            // 
            // warningMsgLb
            // 
            pixelLayout1.Add(this.warningMsgLb, 15, 145);
            this.warningMsgLb.Size = new global::Eto.Drawing.Size(417, 115);
            this.warningMsgLb.Wrap = WrapMode.Word;
            this.warningMsgLb.TabIndex = 6;
            this.warningMsgLb.Text = _consts.WarningMsg;
            this.warningMsgLb.Visible = false;
            // 
            // agreeCb
            // 
            pixelLayout1.Add(this.agreeCb, 15, 260);
            this.agreeCb.Size = new global::Eto.Drawing.Size(79, 20);
            this.agreeCb.TabIndex = 7;
            this.agreeCb.Text = "I agree";
            this.agreeCb.Visible = false;
            this.agreeCb.CheckedChanged += new System.EventHandler<System.EventArgs>(this.agreeCb_CheckedChanged);
            // 
            // connectMsgError
            // 
            pixelLayout1.Add(this.connectMsgError, 15, 293);
            this.connectMsgError.TextColor = Colors.Red;
            this.connectMsgError.Size = new global::Eto.Drawing.Size(450, 20);
            // 
            // agreementMsgRequired
            // 
            pixelLayout1.Add(this.agreementMsgRequired, 15, 277);
            this.agreementMsgRequired.TextColor = Colors.Red;
            this.agreementMsgRequired.Size = new global::Eto.Drawing.Size(450, 20);
            // 
            // cancelBtn
            // 
            pixelLayout1.Add(this.cancelBtn, 266, 122);
            this.cancelBtn.Size = new global::Eto.Drawing.Size(75, 23);
            this.cancelBtn.TabIndex = 8;
            this.cancelBtn.Text = _consts.CancelBtnTitle;
            this.cancelBtn.Click += (object sender, EventArgs args) =>
            {
                Logger.LogInfo("Student Response Extract Cancelled");
                Result = AppDialogResult.Cancel;
                this.Close();
            };
            // 
            // extractBtn
            // 
            pixelLayout1.Add(this.extractBtn, 356, 122);
            this.extractBtn.Size = new global::Eto.Drawing.Size(75, 23);
            this.extractBtn.TabIndex = 9;
            this.extractBtn.Text = _consts.ExtractBtnTitle;
            this.extractBtn.Enabled = false;
            this.extractBtn.Click += new System.EventHandler<System.EventArgs>(this.extractBtn_Click);
            // 
            // ExtractStudentResponseForm
            // 
            this.Size = new global::Eto.Drawing.Size(466, 191);
            this.Maximizable = false;
            this.Minimizable = false;

            this.ResumeLayout();

            this.Title = _consts.MsgTitle_StudentExtract;
            this.Content = pixelLayout1;
        }

        /// <summary>
        /// Any non-blank text enables the folder button and path box. Blanking the token again only
        /// shows the required message, because this branch does not disable those controls.
        /// </summary>
        private void ssTokenTextBox_TextChanged(object sender, System.EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(ssTokenTextBox.Text))
            {
                ssTokenMsgError.Text = _consts.MsgText_SessionToken_Required;
                return;
            }
            else
            {
                pathSelectBtn.Enabled = true;
                pathTextBox.Enabled= true;
                ssTokenMsgError.Text = "";
            }
        }

        /// <summary>
        /// Blank or null text only shows the required message. Any other text clears it and reveals
        /// the warning section through showWarningMessage.
        /// </summary>
        private void pathTextBox_TextChanged(object sender, System.EventArgs e)
        {
            if(pathTextBox.Text == null || pathTextBox.Text.Trim() == "")
            {
                pathMsgError.Text = _consts.MsgText_Location_Required;
                return;
            }
            pathMsgError.Text = "";
            showWarningMessage();
                
        }

        /// <summary>
        /// The folder picker is owned by this dialog. A cancelled picker or a blank directory
        /// leaves the current path and layout untouched.
        /// </summary>
        private void pathSelectBtn_Click(object sender, System.EventArgs e)
        {
            var dialog = new SelectFolderDialog();
            if (dialog.ShowDialog(this) == DialogResult.Ok &&
                    !dialog.Directory.IsNullOrWhitespace())
            {
                pathTextBox.Text = dialog.Directory;
                showWarningMessage();
            }
        }

        /// <summary>
        /// Extract ends up enabled only when the box is checked and connectMsgError is blank.
        /// Unchecking clears connectMsgError. So after an EchoFail result has set that message and
        /// disabled Extract, unchecking and rechecking the box is what enables Extract again.
        /// </summary>
        private void agreeCb_CheckedChanged(object sender, EventArgs args)
        {
            if (agreeCb.Checked.GetValueOrDefault())
            {
                this.agreementMsgRequired.Text = "";
            }
            else
            {
                this.agreementMsgRequired.Text = _consts.MsgText_AgreementIsRequired;
                this.connectMsgError.Text = "";
                extractBtn.Enabled = false;
            }

            //Only way to reach extract is when connected
            if (agreeCb.Checked.GetValueOrDefault() && connectMsgError.Text.IsNullOrWhitespace())
            {
                extractBtn.Enabled = true;
            }
            else
            {
                extractBtn.Enabled = false;
            }

        }

        /// <summary>
        /// Checks run in a fixed order and the first failure shows its message and returns: token
        /// present, token exactly 16 characters, location present, folder exists. For example, a
        /// 15-character token fails the length check even when the folder is valid. The handler
        /// returns as soon as the workflow chain is set up, without waiting for the extract.
        /// </summary>
        private async void extractBtn_Click(object sender, EventArgs args)
        {
            var location = pathTextBox.Text;
            var token = ssTokenTextBox.Text;
   
            if (ssTokenTextBox.Text.IsNullOrWhitespace())
            {
                ssTokenMsgError.Text = _consts.MsgText_SessionToken_Required;
                // The folder button is disabled here; the next non-blank edit of the token box
                // enables it again.
                pathSelectBtn.Enabled = false;
                return;
            }
            else if (token.Length < 16 ||  token.Length > 16)
            { 
                ssTokenMsgError.Text = _consts.MsgText_SessionToken_NotLength;
                Logger.LogInfo(_consts.MsgText_SessionToken_NotLength_Log);
                pathSelectBtn.Enabled = false;
                return;
            }
            else if (location.IsNullOrWhitespace())
            {
                pathMsgError.Text = _consts.MsgText_Location_Required;
                return;
            }
            else if (!Directory.Exists(location))
            {
                pathMsgError.Text = _consts.MsgText_Location_Incorrect;
                return;
            }
            
            //OK. We're good to go.
            cancelBtn.Enabled = false;
            // Both buttons stay disabled while the workflow runs; each result handler below
            // re-enables them before deciding what to show.
            extractBtn.Enabled = false;
            // Each ExtractError value is handled on the UI thread. EchoFail shows the connection
            // message and keeps Extract disabled. TokenNotMatch and NoStudentDataFound show a
            // message under the token and leave the dialog open for another try. A zip failure or
            // a zip warning closes with Cancel. None closes with OK.
            _workflow.StartExtract(location, token)
                 .SelectMany(errorType => 
                    _uiThread.InvokeOnUiThread("ExtractResult", () =>
                    {

                        cancelBtn.Enabled = true;
                        extractBtn.Enabled = true;

                        if (errorType == ExtractError.EchoFail)
                        {
                            connectMsgError.Text = _consts.MsgText_Connected;
                            extractBtn.Enabled = false;
                        }
                        else if (errorType == ExtractError.TokenNotMatch)
                        {
                            ssTokenMsgError.Text = _consts.MsgText_TokenNotMatch;
                            Logger.LogInfo(_consts.MsgText_TokenNotMatch_Log);
                        }
                        else if (errorType == ExtractError.NoStudentDataFound)
                        {
                            ssTokenMsgError.Text = _consts.MsgText_NoStudentData;
                            Logger.LogInfo(_consts.MsgText_NoStudentData_Log);
                        }
                        else if (errorType == ExtractError.ZipCreationFailed || errorType == ExtractError.ZipCreationWarning)
                        {
                            Logger.LogInfo(_consts.MsgText_ExtractFailed);
                            Result = AppDialogResult.Cancel;
                            this.Close();
                        }
                        else if (errorType == ExtractError.None)
                        {
                            // A missing folder after a None result is only logged as a failure;
                            // Result is still set to OK.
                            if (!Directory.Exists(location))
                            {
                                Logger.LogInfo(_consts.MsgText_ExtractFailed);

                            }
                            else
                            {
                                Logger.LogInfo("Student Response Extract completed");
                            }
                            Result = AppDialogResult.OK;
                            this.Close();
                        }


                    })
                )
                .Until(e =>
                {
                    // Result is set to Cancel immediately and again inside the UI-thread callback,
                    // which then closes the dialog.
                    Logger.LogInfo(_consts.MsgText_ExtractFailed);
                    Result = AppDialogResult.Cancel;
                    _uiThread.InvokeOnUiThread("ExtractError", ()=>{
                        Result = AppDialogResult.Cancel;
                        this.Close();
                    }).CatchAndLogErrors();
                });
        }

        /// <summary>
        /// Casts Content back to the PixelLayout that InitializeComponent assigned, so it depends
        /// on Content not having been replaced. It grows the form height from 191 to 380 and moves
        /// Cancel and Extract from y=122 to y=312, below the checkbox at y=260 and the error labels
        /// at y=277 and y=293. Every call sets the same values, so repeated calls leave the layout
        /// unchanged.
        /// </summary>
        private void showWarningMessage()
        {
            this.SuspendLayout();

            var pixelLayout1 = (global::Eto.Forms.PixelLayout)this.Content;
            this.warningLb.Visible = true;
            this.warningMsgLb.Visible = true;
            this.agreeCb.Visible = true;
            this.pathMsgError.Text = "";
            this.Size = new global::Eto.Drawing.Size(466, 380);
            pixelLayout1.Move(this.cancelBtn, 266, 312);
            pixelLayout1.Move(this.extractBtn, 356, 312);
            this.ResumeLayout();
        }
    }
}
