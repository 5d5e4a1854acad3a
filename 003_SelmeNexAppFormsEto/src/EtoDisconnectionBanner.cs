/*
 * Shows a maximized, borderless, 85%-opaque black dialog with a white 570x290 panel centred in it.
 * The panel holds a red warning strip across the top, a loading image with a "Reconnecting…"
 * caption, and an exit button. The constructor sets Result to OK and nothing in the dialog changes
 * it, so callers always read OK, whether the user pressed Exit or the dialog was closed by code.
 */
using Autofac;
using Eto.Drawing;
using Eto.Forms;
using SelmeNex.Domain.Interfaces;
using SelmeNex.AppForms;
using SelmeNex.Domain.Services;
using System;
using Rxns;
using System.Reactive.Concurrency;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Interfaces.Remote;

namespace SelmeNex.AppForms.Eto
{
    public class EtoDisconnectionBanner : global::Eto.Forms.Dialog
    {
        private global::Eto.Forms.PixelLayout messagePanel;
        private global::Eto.Forms.Label loadingLabel;
        private global::Eto.Forms.ImageView loadingPicture;
        private global::Eto.Forms.Label warningLabel;
        private global::Eto.Forms.Button btnExit;

        public EtoDisconnectionBanner()
        {
            InitializeComponent();
            this.Topmost = true;
            this.Result = AppDialogResult.OK;
        }
                
        private void btnExit_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        public AppDialogResult Result { get; set; }
        /// <summary>
        /// btnExit is added to the panel at (100,100) and then moved to (195,220), so the second
        /// position is the one it keeps. The loading image is read from the relative path
        /// Content/loading.gif, which resolves against the process's current directory.
        /// </summary>
        private void InitializeComponent()
        {
            this.messagePanel = new global::Eto.Forms.PixelLayout();
            this.loadingLabel = new global::Eto.Forms.Label();
            this.loadingPicture = new global::Eto.Forms.ImageView();
            this.warningLabel = new global::Eto.Forms.Label();
            this.btnExit = new global::Eto.Forms.Button();
            this.SuspendLayout();
            // 
            // messageBox
            // 
            this.messagePanel.BackgroundColor = global::Eto.Drawing.Colors.White;
            this.messagePanel.Add(btnExit, 100, 100);
            
            this.messagePanel.Size = new global::Eto.Drawing.Size(570, 290);
            this.messagePanel.TabIndex = 0;
            
           
            // 
            // loadingLabel
            // 
            this.loadingLabel.TextColor = global::Eto.Drawing.Colors.Gray;
            this.messagePanel.Add(this.loadingLabel, 245, 170);
            this.loadingLabel.Size = new global::Eto.Drawing.Size(95, 16);
            this.loadingLabel.TabIndex = 7;
            this.loadingLabel.Text = "Reconnecting…";
            this.loadingLabel.TextAlignment = TextAlignment.Center;
            // 
            // loadingPicture
            // 
            this.loadingPicture.Image = new global::Eto.Drawing.Bitmap("Content/loading.gif");
            this.messagePanel.Add(this.loadingPicture, 252, 110);
            this.loadingPicture.Size = new global::Eto.Drawing.Size(66, 66);
            this.loadingPicture.TabIndex = 5;
            // 
            // warningLabel
            // 
            this.warningLabel.BackgroundColor = global::Eto.Drawing.Color.FromArgb(192, 0, 0, 255);
            this.warningLabel.Font = new global::Eto.Drawing.Font("Tahoma", 15.75F, global::Eto.Drawing.FontStyle.Bold, global::Eto.Drawing.FontDecoration.None);
            this.warningLabel.TextColor = global::Eto.Drawing.Colors.White;
            this.messagePanel.Add(this.warningLabel, 0, 0);
            this.warningLabel.Size = new global::Eto.Drawing.Size(570, 60);
            this.warningLabel.TabIndex = 4;
            this.warningLabel.Text = "Connection with SelmeNex Service is lost!";
            // 
            // btnExit
            // 
            this.btnExit.BackgroundColor = global::Eto.Drawing.Color.FromArgb(192, 0, 0, 255);
            this.btnExit.Font = new global::Eto.Drawing.Font("Tahoma", 12F, global::Eto.Drawing.FontStyle.None, global::Eto.Drawing.FontDecoration.None);
            this.btnExit.TextColor = global::Eto.Drawing.Colors.White;
            this.messagePanel.Move(this.btnExit, 195, 220);
            this.btnExit.Size = new global::Eto.Drawing.Size(180, 40);
            this.btnExit.TabIndex = 10;
            this.btnExit.Text = "Exit SelmeNex";
            this.btnExit.Click += new System.EventHandler<System.EventArgs>(this.btnExit_Click);

            this.BackgroundColor = global::Eto.Drawing.Colors.Black;
            this.WindowStyle = global::Eto.Forms.WindowStyle.None;
            this.Opacity = 0.85;
            this.AllowDrop = false;
            this.Title = "Disconnected from Replay Service";
            this.WindowState = global::Eto.Forms.WindowState.Maximized;
            this.ResumeLayout();
            this.Content = new global::Eto.Forms.StackLayout
            {
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Items = { null, null, this.messagePanel, null, null}
            };
        }
    }



}
