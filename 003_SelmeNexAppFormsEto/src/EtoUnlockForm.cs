/*
 * Shows a small fixed-size modal dialog that asks for an admin password and reports the outcome
 * through Result and Password. Cancel sets Result to Cancel and closes the dialog. OK first
 * handles a special case, then stores the encrypted, trimmed input and closes with Result set to
 * OK. When the browser is on the index page and the input is "extract", OK succeeds only if the
 * replay app can return a backup test package; otherwise an error is shown and logged, and the
 * dialog stays open.
 */
namespace SelmeNex.AppForms.Eto
{
    using System;
    using System.Reactive;
    using SelmeNex.Domain.Interfaces;
    using SelmeNex.Domain.Services.Application;
    using SelmeNex.Domain.Services.Browser;
    using global::Eto.Drawing;
    using global::Eto.Forms;

    public class EtoUnlockForm : Dialog
    {
        public AppDialogResult Result { get; set; }
        /// <summary>
        /// Set only on the OK path, and it holds the encrypted value rather than the typed text;
        /// after Cancel it keeps its previous value.
        /// </summary>
        public string Password { get; private set; }

        private PasswordBox passwordTextbox;
        private Button cancelBtn;
        private Button okBtn;
        private Label msgError;

        private readonly Domain.Interfaces.Remote.IReplayApp _replayApp;
        private IPasswordService _passwordService;

        public EtoUnlockForm(IReplayAppConsts consts,
                             Domain.Interfaces.Remote.IReplayApp replayApp,
                             IBrowserApiHost browser,
                             IPasswordService passwordService)
            : base()
        {
            _replayApp = replayApp;
            _passwordService = passwordService;

            passwordTextbox = new PasswordBox();
            cancelBtn = new Button();
            PixelLayout content = new PixelLayout();
            okBtn = new Button();
            msgError = new Label();

            this.SuspendLayout();

            content.Add(passwordTextbox, new Point(20, 18));
            passwordTextbox.PasswordChar = '*';
            passwordTextbox.Focus();
            passwordTextbox.Size = new Size(410, 25);
            passwordTextbox.TabIndex = (int)UnlockFormTabs.PasswordInput;

            // Stays empty until a rejected extract attempt fills it, and it is never cleared
            // afterwards.
            content.Add(msgError, 18, 45);
            msgError.Size = new Size(410, 20);
            msgError.TextColor = Colors.Red;

            content.Add(cancelBtn, new Point(230, 72));
            cancelBtn.Size = new Size(90, 25);
            cancelBtn.TabIndex = (int)UnlockFormTabs.Cancel;
            cancelBtn.Text = consts.CancelBtnTitle;
            cancelBtn.Click+=(sender, args) =>
            {
                    Result = AppDialogResult.Cancel;
                    this.Close();
            };

            content.Add(okBtn, new Point(335, 72));
            okBtn.Size = new Size(90, 25);
            okBtn.TabIndex = (int)UnlockFormTabs.OkBtn;
            okBtn.Text = consts.UnlockOnBtn;
            okBtn.Click += (sender, args) =>
            {
                    bool accepted = true;
                    // The package check runs only for this exact address and this exact untrimmed
                    // text; any other combination is accepted without the check.
                    if (browser.Address.Value() == consts.IndexHtml &&
                        passwordTextbox.Text == "extract")
                    {
                        accepted = CheckPackageExist();
                    }

                    if (!accepted)
                    {
                        msgError.Text = consts.MsgText_ExtractNotPossible;
                        Logger.LogInfo(consts.MsgText_ExtractNotPossible);
                        return;
                    }
          
                // The input is trimmed before encryption, so "  abc " and "abc" produce the same
                // Password.
                Password = _passwordService.EncryptAes(passwordTextbox.Text.Trim()).WaitR();
                    Result = AppDialogResult.OK;
                    this.Close();
            };

            // Pressing Enter triggers the OK handler, including the package check.
            this.DefaultButton = okBtn;
            this.Size = new Size(460, 146);
            this.Maximizable = false;
            this.Minimizable = false;
            this.ShowInTaskbar = false;
            this.Title = "Please enter admin password";
            this.ResumeLayout();
            this.Content = content;
            this.Topmost=true;

        }
        /// <summary>
        /// Returns true only when GetBackupTestPackage returns a non-null value; a null result or
        /// any exception gives false, so a failure shows the extract message instead of escaping
        /// the click handler.
        /// </summary>
        bool CheckPackageExist()
        {
            try
            {
                var pack = _replayApp.GetBackupTestPackage();
                if (pack != null) return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

    }
}
