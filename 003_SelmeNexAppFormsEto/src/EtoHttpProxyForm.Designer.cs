namespace SelmeNex.AppForms.Eto
{
    using System;
    using System.Reactive;

    using global::Eto.Drawing;
    using global::Eto.Forms;

    using SelmeNex.Domain.Interfaces;
    using SelmeNex.Domain.Services.Application;

    using Rxns.Interfaces;

    public class EtoHttpProxyForm : Dialog
    {
        #region Fields

        private Button btnOk;
        private Button btnExit;
        private Label lbUsername;
        private TextBox tbUsername;
        private TextBox tbPassword;
        private Label lbPassword;
        private TextBox tbDomain;
        private Label lbDomain;
        private IReplayUIDialogFactory _dialogs;
        private readonly IPasswordService _passwordService;
        private IReplayAppConsts _consts;
        #endregion Fields

        #region Constructors

        public EtoHttpProxyForm(
            IReplayAppConsts consts,
            IReplayUIDialogFactory dialogs,
            IPasswordService passwordService)
        {
            _consts = consts;
            _dialogs = dialogs;
            _passwordService = passwordService;
            Load += HttpAuthDialog_Load;
            this.InitializeComponent();
            Topmost = true;
        }
        private void btnOk_Click(object sender, EventArgs e)
        {
            DialogResult = tbUsername.Text.Trim().Length > 0 ? AppDialogResult.OK : AppDialogResult.Cancel;
            this.Domain = tbDomain.Text.Trim();
            this.Username = tbUsername.Text.Trim();
            this.Password = _passwordService.EncryptAes(tbPassword.Text.Trim()).WaitR();
            Close();
        }

        private void btnExit_Click(object sender, EventArgs e)
        {
            this.DialogResult = AppDialogResult.Cancel;
            Close();
        }

        private void HttpAuthDialog_Load(object sender, EventArgs e)
        {
            tbDomain.Text = this.Domain;
        }
        #endregion Constructors

        #region Properties

        public string Domain { get; set; }
        public string Username { get; private set; }
        public string Password { get; private set; }
        public AppDialogResult DialogResult { get; set; }
        #endregion Properties

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnOk = new global::Eto.Forms.Button();
            this.btnExit = new global::Eto.Forms.Button();
            this.lbUsername = new global::Eto.Forms.Label();
            this.tbUsername = new global::Eto.Forms.TextBox();
            this.tbPassword = new global::Eto.Forms.TextBox();
            this.lbPassword = new global::Eto.Forms.Label();
            this.tbDomain = new global::Eto.Forms.TextBox();
            this.lbDomain = new global::Eto.Forms.Label();
            this.SuspendLayout();
            // 
            // btnOk
            // 
            global::Eto.Forms.PixelLayout defaultLayout = new global::Eto.Forms.PixelLayout();
            defaultLayout.Add(btnOk, 212, 129);
            this.btnOk.Size = new global::Eto.Drawing.Size(99, 33);
            this.btnOk.TabIndex = 3;
            this.btnOk.Text = "OK";
            this.btnOk.Click += new System.EventHandler<EventArgs>(this.btnOk_Click);
            // 
            // btnExit
            // 
            defaultLayout.Add(btnExit, 317, 129);
            this.btnExit.Size = new global::Eto.Drawing.Size(99, 33);
            this.btnExit.TabIndex = 4;
            this.btnExit.Text = "Exit";
            this.btnExit.Click += new System.EventHandler<EventArgs>(this.btnExit_Click);
            // 
            // lbUsername
            // 
            defaultLayout.Add(lbUsername, 12, 52);
            this.lbUsername.Size = new global::Eto.Drawing.Size(77, 18);
            this.lbUsername.TabIndex = 2;
            this.lbUsername.Text = "Username";
            // 
            // tbUsername
            // 
            defaultLayout.Add(tbUsername, 95, 49);
            this.tbUsername.Size = new global::Eto.Drawing.Size(321, 24);
            this.tbUsername.TabIndex = 1;
            // 
            // tbPassword
            // 
            defaultLayout.Add(tbPassword, 95, 86);
            this.tbPassword.Size = new global::Eto.Drawing.Size(321, 24);
            this.tbPassword.TabIndex = 2;
            // 
            // lbPassword
            // 
            defaultLayout.Add(lbPassword, 12, 89);
            this.lbPassword.Size = new global::Eto.Drawing.Size(75, 18);
            this.lbPassword.TabIndex = 4;
            this.lbPassword.Text = "Password";
            // 
            // tbDomain
            // 
            defaultLayout.Add(tbDomain, 95, 12);
            this.tbDomain.Size = new global::Eto.Drawing.Size(321, 24);
            this.tbDomain.TabIndex = 0;
            // 
            // lbDomain
            // 
            defaultLayout.Add(lbDomain, 12, 15);
            this.lbDomain.Size = new global::Eto.Drawing.Size(60, 18);
            this.lbDomain.TabIndex = 6;
            this.lbDomain.Text = "Domain";
            // 
            // HttpAuthDialog
            this.DefaultButton = btnOk;
            this.AbortButton = btnExit;
            this.Size = new global::Eto.Drawing.Size(488, 214);
            this.Maximizable = false;
            this.Minimizable = false;
            this.ShowInTaskbar = false;
            this.Title = "Proxy server requires authentication";
            this.ResumeLayout();
            this.Content = defaultLayout;
        }
    }
}
