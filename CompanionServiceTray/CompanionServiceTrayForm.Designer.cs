namespace CompanionServiceTray
{
    partial class CompanionServiceTrayForm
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CompanionServiceTrayForm));
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.miSpringCardCompanion = new System.Windows.Forms.ToolStripMenuItem();
            this.miOpenApp = new System.Windows.Forms.ToolStripMenuItem();
            this.miOpenWeb = new System.Windows.Forms.ToolStripMenuItem();
            this.miStatus = new System.Windows.Forms.ToolStripMenuItem();
            this.miOpenLogDirectory = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.miAbout = new System.Windows.Forms.ToolStripMenuItem();
            this.miWebSite = new System.Windows.Forms.ToolStripMenuItem();
            this.miSeparatorOptions = new System.Windows.Forms.ToolStripSeparator();
            this.miOptions = new System.Windows.Forms.ToolStripMenuItem();
            this.miGlobalOptions = new System.Windows.Forms.ToolStripMenuItem();
            this.miServiceStart = new System.Windows.Forms.ToolStripMenuItem();
            this.miServiceStop = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.miClose = new System.Windows.Forms.ToolStripMenuItem();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.timerHide = new System.Windows.Forms.Timer(this.components);
            this.lbLibraryVersion = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.timerKill = new System.Windows.Forms.Timer(this.components);
            this.contextMenuStrip.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // contextMenuStrip
            // 
            this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.miSpringCardCompanion,
            this.miOpenApp,
            this.miOpenWeb,
            this.miStatus,
            this.miOpenLogDirectory,
            this.toolStripMenuItem1,
            this.miAbout,
            this.miWebSite,
            this.miSeparatorOptions,
            this.miOptions,
            this.miGlobalOptions,
            this.miServiceStart,
            this.miServiceStop,
            this.toolStripMenuItem2,
            this.miClose});
            this.contextMenuStrip.Name = "contextMenuStrip";
            resources.ApplyResources(this.contextMenuStrip, "contextMenuStrip");
            this.contextMenuStrip.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip_Opening);
            // 
            // miSpringCardCompanion
            // 
            resources.ApplyResources(this.miSpringCardCompanion, "miSpringCardCompanion");
            this.miSpringCardCompanion.Name = "miSpringCardCompanion";
            // 
            // miOpenApp
            // 
            this.miOpenApp.Name = "miOpenApp";
            resources.ApplyResources(this.miOpenApp, "miOpenApp");
            this.miOpenApp.Click += new System.EventHandler(this.miOpenApp_Click);
            // 
            // miOpenWeb
            // 
            this.miOpenWeb.Name = "miOpenWeb";
            resources.ApplyResources(this.miOpenWeb, "miOpenWeb");
            this.miOpenWeb.Click += new System.EventHandler(this.miOpenWeb_Click);
            // 
            // miStatus
            // 
            this.miStatus.Name = "miStatus";
            resources.ApplyResources(this.miStatus, "miStatus");
            this.miStatus.Click += new System.EventHandler(this.miStatus_Click);
            // 
            // miOpenLogDirectory
            // 
            this.miOpenLogDirectory.Name = "miOpenLogDirectory";
            resources.ApplyResources(this.miOpenLogDirectory, "miOpenLogDirectory");
            this.miOpenLogDirectory.Click += new System.EventHandler(this.miOpenLogDirectory_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            resources.ApplyResources(this.toolStripMenuItem1, "toolStripMenuItem1");
            // 
            // miAbout
            // 
            this.miAbout.Name = "miAbout";
            resources.ApplyResources(this.miAbout, "miAbout");
            this.miAbout.Click += new System.EventHandler(this.miAbout_Click);
            // 
            // miWebSite
            // 
            this.miWebSite.Name = "miWebSite";
            resources.ApplyResources(this.miWebSite, "miWebSite");
            this.miWebSite.Click += new System.EventHandler(this.miWebSite_Click);
            // 
            // miSeparatorOptions
            // 
            this.miSeparatorOptions.Name = "miSeparatorOptions";
            resources.ApplyResources(this.miSeparatorOptions, "miSeparatorOptions");
            // 
            // miOptions
            // 
            this.miOptions.Name = "miOptions";
            resources.ApplyResources(this.miOptions, "miOptions");
            this.miOptions.Click += new System.EventHandler(this.miOptions_Click);
            // 
            // miGlobalOptions
            // 
            this.miGlobalOptions.Image = global::CompanionTray.Properties.Resources.lock_16x16;
            this.miGlobalOptions.Name = "miGlobalOptions";
            resources.ApplyResources(this.miGlobalOptions, "miGlobalOptions");
            this.miGlobalOptions.Click += new System.EventHandler(this.miGlobalOptions_Click);
            // 
            // miServiceStart
            // 
            this.miServiceStart.Image = global::CompanionTray.Properties.Resources.lock_16x16;
            this.miServiceStart.Name = "miServiceStart";
            resources.ApplyResources(this.miServiceStart, "miServiceStart");
            this.miServiceStart.Click += new System.EventHandler(this.miServiceStart_Click);
            // 
            // miServiceStop
            // 
            this.miServiceStop.Image = global::CompanionTray.Properties.Resources.lock_16x16;
            this.miServiceStop.Name = "miServiceStop";
            resources.ApplyResources(this.miServiceStop, "miServiceStop");
            this.miServiceStop.Click += new System.EventHandler(this.miServiceStop_Click);
            // 
            // toolStripMenuItem2
            // 
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            resources.ApplyResources(this.toolStripMenuItem2, "toolStripMenuItem2");
            // 
            // miClose
            // 
            this.miClose.Name = "miClose";
            resources.ApplyResources(this.miClose, "miClose");
            this.miClose.Click += new System.EventHandler(this.miClose_Click);
            // 
            // notifyIcon
            // 
            this.notifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            resources.ApplyResources(this.notifyIcon, "notifyIcon");
            this.notifyIcon.ContextMenuStrip = this.contextMenuStrip;
            this.notifyIcon.DoubleClick += new System.EventHandler(this.notifyIcon_DoubleClick);
            // 
            // timerHide
            // 
            this.timerHide.Enabled = true;
            this.timerHide.Interval = 2000;
            this.timerHide.Tick += new System.EventHandler(this.timerHide_Tick);
            // 
            // lbLibraryVersion
            // 
            resources.ApplyResources(this.lbLibraryVersion, "lbLibraryVersion");
            this.lbLibraryVersion.ForeColor = System.Drawing.Color.Silver;
            this.lbLibraryVersion.Name = "lbLibraryVersion";
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(56)))), ((int)(((byte)(56)))), ((int)(((byte)(56)))));
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.Image = global::CompanionTray.Properties.Resources.springcard_companion_app_splash400x400;
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;
            // 
            // timerKill
            // 
            this.timerKill.Tick += new System.EventHandler(this.timerKill_Tick);
            // 
            // CompanionServiceTrayForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(56)))), ((int)(((byte)(56)))), ((int)(((byte)(56)))));
            this.Controls.Add(this.lbLibraryVersion);
            this.Controls.Add(this.pictureBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CompanionServiceTrayForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.CompanionServiceTrayForm_FormClosing);
            this.Load += new System.EventHandler(this.CompanionServiceTrayForm_Load);
            this.contextMenuStrip.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.ContextMenuStrip contextMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem miStatus;
        private System.Windows.Forms.ToolStripMenuItem miAbout;
        private System.Windows.Forms.ToolStripSeparator miSeparatorOptions;
        private System.Windows.Forms.ToolStripMenuItem miServiceStart;
        private System.Windows.Forms.ToolStripMenuItem miServiceStop;
        private System.Windows.Forms.ToolStripMenuItem miClose;
        private System.Windows.Forms.NotifyIcon notifyIcon;
        private System.Windows.Forms.ToolStripMenuItem miOpenApp;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem miWebSite;
        private System.Windows.Forms.Timer timerHide;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem2;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.ToolStripMenuItem miOptions;
        private System.Windows.Forms.ToolStripMenuItem miGlobalOptions;
        private System.Windows.Forms.ToolStripMenuItem miOpenWeb;
        private System.Windows.Forms.Label lbLibraryVersion;
        private System.Windows.Forms.ToolStripMenuItem miSpringCardCompanion;
        private System.Windows.Forms.ToolStripMenuItem miOpenLogDirectory;
        private System.Windows.Forms.Timer timerKill;
    }
}
