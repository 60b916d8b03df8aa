namespace UzakMasaustu
{
    partial class Form1
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.panelTop = new System.Windows.Forms.Panel();
            this.lblMyIdTitle = new System.Windows.Forms.Label();
            this.lblMyRoomId = new System.Windows.Forms.Label();
            this.lblDbStatus = new System.Windows.Forms.Label();
            this.lblRemoteId = new System.Windows.Forms.Label();
            this.txtRemoteId = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.btnConnect = new System.Windows.Forms.Button();
            this.btnDisconnect = new System.Windows.Forms.Button();
            this.lblScreens = new System.Windows.Forms.Label();
            this.cmbScreens = new System.Windows.Forms.ComboBox();
            this.lblImageSize = new System.Windows.Forms.Label();
            this.panelView = new System.Windows.Forms.Panel();
            this.pictureBox = new System.Windows.Forms.PictureBox();
            this.lblStats = new System.Windows.Forms.Label();
            this.lblStatus = new System.Windows.Forms.Label();
            this.statsTimer = new System.Windows.Forms.Timer(this.components);
            this.panelTop.SuspendLayout();
            this.panelView.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // panelTop
            // 
            this.panelTop.Controls.Add(this.lblMyIdTitle);
            this.panelTop.Controls.Add(this.lblMyRoomId);
            this.panelTop.Controls.Add(this.lblDbStatus);
            this.panelTop.Controls.Add(this.lblRemoteId);
            this.panelTop.Controls.Add(this.txtRemoteId);
            this.panelTop.Controls.Add(this.lblPassword);
            this.panelTop.Controls.Add(this.txtPassword);
            this.panelTop.Controls.Add(this.btnConnect);
            this.panelTop.Controls.Add(this.btnDisconnect);
            this.panelTop.Controls.Add(this.lblScreens);
            this.panelTop.Controls.Add(this.cmbScreens);
            this.panelTop.Controls.Add(this.lblImageSize);
            this.panelTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelTop.Name = "panelTop";
            this.panelTop.Size = new System.Drawing.Size(1000, 72);
            // 
            // lblMyIdTitle
            // 
            this.lblMyIdTitle.AutoSize = true;
            this.lblMyIdTitle.Location = new System.Drawing.Point(12, 12);
            this.lblMyIdTitle.Name = "lblMyIdTitle";
            this.lblMyIdTitle.Text = "Sizin ID'niz:";
            // 
            // lblMyRoomId
            // 
            this.lblMyRoomId.AutoSize = true;
            this.lblMyRoomId.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold);
            this.lblMyRoomId.Location = new System.Drawing.Point(100, 9);
            this.lblMyRoomId.Name = "lblMyRoomId";
            this.lblMyRoomId.Text = "Yükleniyor...";
            // 
            // lblDbStatus
            // 
            this.lblDbStatus.AutoSize = true;
            this.lblDbStatus.ForeColor = System.Drawing.Color.DimGray;
            this.lblDbStatus.Location = new System.Drawing.Point(12, 42);
            this.lblDbStatus.Name = "lblDbStatus";
            // 
            // lblRemoteId
            // 
            this.lblRemoteId.AutoSize = true;
            this.lblRemoteId.Location = new System.Drawing.Point(290, 12);
            this.lblRemoteId.Name = "lblRemoteId";
            this.lblRemoteId.Text = "Uzak ID / Kullanıcı adı:";
            // 
            // txtRemoteId
            // 
            this.txtRemoteId.Location = new System.Drawing.Point(430, 9);
            this.txtRemoteId.Name = "txtRemoteId";
            this.txtRemoteId.Size = new System.Drawing.Size(160, 20);
            this.txtRemoteId.TabIndex = 0;
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new System.Drawing.Point(290, 42);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Text = "Şifre:";
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(430, 39);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.PasswordChar = '*';
            this.txtPassword.Size = new System.Drawing.Size(160, 20);
            this.txtPassword.TabIndex = 1;
            // 
            // btnConnect
            // 
            this.btnConnect.Location = new System.Drawing.Point(600, 7);
            this.btnConnect.Name = "btnConnect";
            this.btnConnect.Size = new System.Drawing.Size(110, 25);
            this.btnConnect.TabIndex = 2;
            this.btnConnect.Text = "Bağlan";
            this.btnConnect.Click += new System.EventHandler(this.btnConnect_Click);
            // 
            // btnDisconnect
            // 
            this.btnDisconnect.Enabled = false;
            this.btnDisconnect.Location = new System.Drawing.Point(600, 37);
            this.btnDisconnect.Name = "btnDisconnect";
            this.btnDisconnect.Size = new System.Drawing.Size(110, 25);
            this.btnDisconnect.TabIndex = 3;
            this.btnDisconnect.Text = "Bağlantıyı Kes";
            this.btnDisconnect.Click += new System.EventHandler(this.btnDisconnect_Click);
            // 
            // lblScreens
            // 
            this.lblScreens.AutoSize = true;
            this.lblScreens.Location = new System.Drawing.Point(725, 12);
            this.lblScreens.Name = "lblScreens";
            this.lblScreens.Text = "Ekran:";
            // 
            // cmbScreens
            // 
            this.cmbScreens.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbScreens.Location = new System.Drawing.Point(775, 9);
            this.cmbScreens.Name = "cmbScreens";
            this.cmbScreens.Size = new System.Drawing.Size(200, 21);
            this.cmbScreens.TabIndex = 4;
            this.cmbScreens.SelectedIndexChanged += new System.EventHandler(this.cmbScreens_SelectedIndexChanged);
            // 
            // lblImageSize
            // 
            this.lblImageSize.AutoSize = true;
            this.lblImageSize.Location = new System.Drawing.Point(725, 42);
            this.lblImageSize.Name = "lblImageSize";
            // 
            // panelView
            // 
            this.panelView.AutoScroll = true;
            this.panelView.BackColor = System.Drawing.Color.DimGray;
            this.panelView.Controls.Add(this.pictureBox);
            this.panelView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelView.Name = "panelView";
            // 
            // pictureBox
            // 
            this.pictureBox.Location = new System.Drawing.Point(0, 0);
            this.pictureBox.Name = "pictureBox";
            this.pictureBox.Size = new System.Drawing.Size(800, 500);
            this.pictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox.MouseMove += new System.Windows.Forms.MouseEventHandler(this.pictureBox_MouseMove);
            this.pictureBox.MouseDown += new System.Windows.Forms.MouseEventHandler(this.pictureBox_MouseDown);
            this.pictureBox.MouseUp += new System.Windows.Forms.MouseEventHandler(this.pictureBox_MouseUp);
            // 
            // lblStats
            // 
            this.lblStats.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lblStats.Name = "lblStats";
            this.lblStats.Size = new System.Drawing.Size(1000, 20);
            // 
            // lblStatus
            // 
            this.lblStatus.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(1000, 20);
            this.lblStatus.Text = "Hazır";
            // 
            // statsTimer
            // 
            this.statsTimer.Interval = 1000;
            this.statsTimer.Tick += new System.EventHandler(this.statsTimer_Tick);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1000, 720);
            this.Controls.Add(this.panelView);
            this.Controls.Add(this.panelTop);
            this.Controls.Add(this.lblStats);
            this.Controls.Add(this.lblStatus);
            this.KeyPreview = true;
            this.Name = "Form1";
            this.Text = "Uzak Masaüstü";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Form1_KeyDown);
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.Form1_KeyUp);
            this.MouseWheel += new System.Windows.Forms.MouseEventHandler(this.Form1_MouseWheel);
            this.panelTop.ResumeLayout(false);
            this.panelTop.PerformLayout();
            this.panelView.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Panel panelTop;
        private System.Windows.Forms.Label lblMyIdTitle;
        private System.Windows.Forms.Label lblMyRoomId;
        private System.Windows.Forms.Label lblDbStatus;
        private System.Windows.Forms.Label lblRemoteId;
        private System.Windows.Forms.TextBox txtRemoteId;
        private System.Windows.Forms.Label lblPassword;
        private System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.Button btnConnect;
        private System.Windows.Forms.Button btnDisconnect;
        private System.Windows.Forms.Label lblScreens;
        private System.Windows.Forms.ComboBox cmbScreens;
        private System.Windows.Forms.Label lblImageSize;
        private System.Windows.Forms.Panel panelView;
        private System.Windows.Forms.PictureBox pictureBox;
        private System.Windows.Forms.Label lblStats;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Timer statsTimer;
    }
}
