namespace PridaFen
{
    partial class StatusForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StatusForm));
            this.btnClose = new System.Windows.Forms.Button();
            this.lbVersion = new System.Windows.Forms.Label();
            this.pServiceRunning = new System.Windows.Forms.Panel();
            this.eExecutionMode = new System.Windows.Forms.Label();
            this.lbExecutionMode = new System.Windows.Forms.Label();
            this.eWebSocket = new System.Windows.Forms.Label();
            this.eREST = new System.Windows.Forms.Label();
            this.eInstallationMode1 = new System.Windows.Forms.Label();
            this.eVersion = new System.Windows.Forms.Label();
            this.lbWebSocket = new System.Windows.Forms.Label();
            this.lbREST = new System.Windows.Forms.Label();
            this.lbInstallationMode1 = new System.Windows.Forms.Label();
            this.lbServiceRunning = new System.Windows.Forms.Label();
            this.pServiceNotRunning = new System.Windows.Forms.Panel();
            this.lbInstallationMode2 = new System.Windows.Forms.Label();
            this.eInstallationMode2 = new System.Windows.Forms.Label();
            this.lbInstalled = new System.Windows.Forms.Label();
            this.lbServiceNotRunning = new System.Windows.Forms.Label();
            this.pServiceNotInstalled = new System.Windows.Forms.Panel();
            this.label3 = new System.Windows.Forms.Label();
            this.lbServiceNotInstalled = new System.Windows.Forms.Label();
            this.imgBackground = new System.Windows.Forms.PictureBox();
            this.lbLibraryVersion = new System.Windows.Forms.Label();
            this.pServiceRunning.SuspendLayout();
            this.pServiceNotRunning.SuspendLayout();
            this.pServiceNotInstalled.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.imgBackground)).BeginInit();
            this.SuspendLayout();
            // 
            // btnClose
            // 
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnClose.Location = new System.Drawing.Point(194, 345);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(209, 43);
            this.btnClose.TabIndex = 0;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // lbVersion
            // 
            this.lbVersion.AutoSize = true;
            this.lbVersion.Font = new System.Drawing.Font("Calibri Light", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbVersion.Location = new System.Drawing.Point(0, 40);
            this.lbVersion.Name = "lbVersion";
            this.lbVersion.Size = new System.Drawing.Size(101, 18);
            this.lbVersion.TabIndex = 1;
            this.lbVersion.Text = "Service version:";
            // 
            // pServiceRunning
            // 
            this.pServiceRunning.Controls.Add(this.eExecutionMode);
            this.pServiceRunning.Controls.Add(this.lbExecutionMode);
            this.pServiceRunning.Controls.Add(this.eWebSocket);
            this.pServiceRunning.Controls.Add(this.eREST);
            this.pServiceRunning.Controls.Add(this.eInstallationMode1);
            this.pServiceRunning.Controls.Add(this.eVersion);
            this.pServiceRunning.Controls.Add(this.lbWebSocket);
            this.pServiceRunning.Controls.Add(this.lbREST);
            this.pServiceRunning.Controls.Add(this.lbInstallationMode1);
            this.pServiceRunning.Controls.Add(this.lbServiceRunning);
            this.pServiceRunning.Controls.Add(this.lbVersion);
            this.pServiceRunning.Location = new System.Drawing.Point(40, 150);
            this.pServiceRunning.Name = "pServiceRunning";
            this.pServiceRunning.Size = new System.Drawing.Size(510, 186);
            this.pServiceRunning.TabIndex = 3;
            // 
            // eExecutionMode
            // 
            this.eExecutionMode.AutoSize = true;
            this.eExecutionMode.Location = new System.Drawing.Point(138, 140);
            this.eExecutionMode.Name = "eExecutionMode";
            this.eExecutionMode.Size = new System.Drawing.Size(15, 18);
            this.eExecutionMode.TabIndex = 12;
            this.eExecutionMode.Text = "_";
            // 
            // lbExecutionMode
            // 
            this.lbExecutionMode.AutoSize = true;
            this.lbExecutionMode.Font = new System.Drawing.Font("Calibri Light", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbExecutionMode.Location = new System.Drawing.Point(0, 140);
            this.lbExecutionMode.Name = "lbExecutionMode";
            this.lbExecutionMode.Size = new System.Drawing.Size(108, 18);
            this.lbExecutionMode.TabIndex = 11;
            this.lbExecutionMode.Text = "Execution mode:";
            // 
            // eWebSocket
            // 
            this.eWebSocket.AutoSize = true;
            this.eWebSocket.Location = new System.Drawing.Point(138, 80);
            this.eWebSocket.Name = "eWebSocket";
            this.eWebSocket.Size = new System.Drawing.Size(15, 18);
            this.eWebSocket.TabIndex = 9;
            this.eWebSocket.Text = "_";
            // 
            // eREST
            // 
            this.eREST.AutoSize = true;
            this.eREST.Location = new System.Drawing.Point(138, 60);
            this.eREST.Name = "eREST";
            this.eREST.Size = new System.Drawing.Size(15, 18);
            this.eREST.TabIndex = 8;
            this.eREST.Text = "_";
            // 
            // eInstallationMode1
            // 
            this.eInstallationMode1.AutoSize = true;
            this.eInstallationMode1.Location = new System.Drawing.Point(138, 120);
            this.eInstallationMode1.Name = "eInstallationMode1";
            this.eInstallationMode1.Size = new System.Drawing.Size(15, 18);
            this.eInstallationMode1.TabIndex = 7;
            this.eInstallationMode1.Text = "_";
            // 
            // eVersion
            // 
            this.eVersion.AutoSize = true;
            this.eVersion.Location = new System.Drawing.Point(138, 40);
            this.eVersion.Name = "eVersion";
            this.eVersion.Size = new System.Drawing.Size(15, 18);
            this.eVersion.TabIndex = 6;
            this.eVersion.Text = "_";
            // 
            // lbWebSocket
            // 
            this.lbWebSocket.AutoSize = true;
            this.lbWebSocket.Font = new System.Drawing.Font("Calibri Light", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbWebSocket.Location = new System.Drawing.Point(0, 80);
            this.lbWebSocket.Name = "lbWebSocket";
            this.lbWebSocket.Size = new System.Drawing.Size(119, 18);
            this.lbWebSocket.TabIndex = 5;
            this.lbWebSocket.Text = "WebSocket access:";
            // 
            // lbREST
            // 
            this.lbREST.AutoSize = true;
            this.lbREST.Font = new System.Drawing.Font("Calibri Light", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbREST.Location = new System.Drawing.Point(0, 60);
            this.lbREST.Name = "lbREST";
            this.lbREST.Size = new System.Drawing.Size(82, 18);
            this.lbREST.TabIndex = 4;
            this.lbREST.Text = "REST access:";
            // 
            // lbInstallationMode1
            // 
            this.lbInstallationMode1.AutoSize = true;
            this.lbInstallationMode1.Font = new System.Drawing.Font("Calibri Light", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbInstallationMode1.Location = new System.Drawing.Point(0, 120);
            this.lbInstallationMode1.Name = "lbInstallationMode1";
            this.lbInstallationMode1.Size = new System.Drawing.Size(117, 18);
            this.lbInstallationMode1.TabIndex = 3;
            this.lbInstallationMode1.Text = "Installation mode:";
            // 
            // lbServiceRunning
            // 
            this.lbServiceRunning.AutoSize = true;
            this.lbServiceRunning.Font = new System.Drawing.Font("Calibri Light", 16F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbServiceRunning.Location = new System.Drawing.Point(0, 0);
            this.lbServiceRunning.Name = "lbServiceRunning";
            this.lbServiceRunning.Size = new System.Drawing.Size(309, 27);
            this.lbServiceRunning.TabIndex = 0;
            this.lbServiceRunning.Text = "The Companion Service is running";
            // 
            // pServiceNotRunning
            // 
            this.pServiceNotRunning.Controls.Add(this.lbInstallationMode2);
            this.pServiceNotRunning.Controls.Add(this.eInstallationMode2);
            this.pServiceNotRunning.Controls.Add(this.lbInstalled);
            this.pServiceNotRunning.Controls.Add(this.lbServiceNotRunning);
            this.pServiceNotRunning.Location = new System.Drawing.Point(40, 150);
            this.pServiceNotRunning.Name = "pServiceNotRunning";
            this.pServiceNotRunning.Size = new System.Drawing.Size(510, 186);
            this.pServiceNotRunning.TabIndex = 10;
            // 
            // lbInstallationMode2
            // 
            this.lbInstallationMode2.AutoSize = true;
            this.lbInstallationMode2.Font = new System.Drawing.Font("Calibri Light", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbInstallationMode2.Location = new System.Drawing.Point(0, 120);
            this.lbInstallationMode2.Name = "lbInstallationMode2";
            this.lbInstallationMode2.Size = new System.Drawing.Size(117, 18);
            this.lbInstallationMode2.TabIndex = 10;
            this.lbInstallationMode2.Text = "Installation mode:";
            // 
            // eInstallationMode2
            // 
            this.eInstallationMode2.AutoSize = true;
            this.eInstallationMode2.Location = new System.Drawing.Point(138, 120);
            this.eInstallationMode2.Name = "eInstallationMode2";
            this.eInstallationMode2.Size = new System.Drawing.Size(15, 18);
            this.eInstallationMode2.TabIndex = 9;
            this.eInstallationMode2.Text = "_";
            // 
            // lbInstalled
            // 
            this.lbInstalled.Font = new System.Drawing.Font("Calibri Light", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbInstalled.Location = new System.Drawing.Point(0, 60);
            this.lbInstalled.Name = "lbInstalled";
            this.lbInstalled.Size = new System.Drawing.Size(500, 52);
            this.lbInstalled.TabIndex = 8;
            this.lbInstalled.Text = "Tessera Companion is installed on the computer, but has not been started.";
            // 
            // lbServiceNotRunning
            // 
            this.lbServiceNotRunning.AutoSize = true;
            this.lbServiceNotRunning.Font = new System.Drawing.Font("Calibri Light", 16F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbServiceNotRunning.Location = new System.Drawing.Point(0, 0);
            this.lbServiceNotRunning.Name = "lbServiceNotRunning";
            this.lbServiceNotRunning.Size = new System.Drawing.Size(343, 27);
            this.lbServiceNotRunning.TabIndex = 0;
            this.lbServiceNotRunning.Text = "The Companion Service is not running";
            // 
            // pServiceNotInstalled
            // 
            this.pServiceNotInstalled.Controls.Add(this.label3);
            this.pServiceNotInstalled.Controls.Add(this.lbServiceNotInstalled);
            this.pServiceNotInstalled.Location = new System.Drawing.Point(40, 150);
            this.pServiceNotInstalled.Name = "pServiceNotInstalled";
            this.pServiceNotInstalled.Size = new System.Drawing.Size(510, 186);
            this.pServiceNotInstalled.TabIndex = 11;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Calibri Light", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(0, 90);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(483, 22);
            this.label3.TabIndex = 8;
            this.label3.Text = "Tessera Companion entries have not been found in the registry.";
            // 
            // lbServiceNotInstalled
            // 
            this.lbServiceNotInstalled.AutoSize = true;
            this.lbServiceNotInstalled.Font = new System.Drawing.Font("Calibri Light", 16F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbServiceNotInstalled.Location = new System.Drawing.Point(0, 0);
            this.lbServiceNotInstalled.Name = "lbServiceNotInstalled";
            this.lbServiceNotInstalled.Size = new System.Drawing.Size(350, 27);
            this.lbServiceNotInstalled.TabIndex = 0;
            this.lbServiceNotInstalled.Text = "The Companion Service is not installed";
            // 
            // imgBackground
            // 
            this.imgBackground.BackgroundImage = global::PridaFen.Properties.Resources.status_background;
            this.imgBackground.Dock = System.Windows.Forms.DockStyle.Fill;
            this.imgBackground.Location = new System.Drawing.Point(0, 0);
            this.imgBackground.Name = "imgBackground";
            this.imgBackground.Size = new System.Drawing.Size(600, 400);
            this.imgBackground.TabIndex = 12;
            this.imgBackground.TabStop = false;
            // 
            // lbLibraryVersion
            // 
            this.lbLibraryVersion.AutoSize = true;
            this.lbLibraryVersion.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.lbLibraryVersion.ForeColor = System.Drawing.Color.Silver;
            this.lbLibraryVersion.Location = new System.Drawing.Point(12, 371);
            this.lbLibraryVersion.Name = "lbLibraryVersion";
            this.lbLibraryVersion.Size = new System.Drawing.Size(16, 15);
            this.lbLibraryVersion.TabIndex = 13;
            this.lbLibraryVersion.Text = "...";
            // 
            // StatusForm
            // 
            this.AcceptButton = this.btnClose;
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(56)))), ((int)(((byte)(56)))), ((int)(((byte)(56)))));
            this.CancelButton = this.btnClose;
            this.ClientSize = new System.Drawing.Size(600, 400);
            this.Controls.Add(this.lbLibraryVersion);
            this.Controls.Add(this.pServiceNotRunning);
            this.Controls.Add(this.pServiceRunning);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.pServiceNotInstalled);
            this.Controls.Add(this.imgBackground);
            this.Font = new System.Drawing.Font("Calibri", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ForeColor = System.Drawing.Color.White;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "StatusForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Tessera Companion";
            this.TopMost = true;
            this.pServiceRunning.ResumeLayout(false);
            this.pServiceRunning.PerformLayout();
            this.pServiceNotRunning.ResumeLayout(false);
            this.pServiceNotRunning.PerformLayout();
            this.pServiceNotInstalled.ResumeLayout(false);
            this.pServiceNotInstalled.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.imgBackground)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.Label lbVersion;
        private System.Windows.Forms.Panel pServiceRunning;
        private System.Windows.Forms.Label eWebSocket;
        private System.Windows.Forms.Label eREST;
        private System.Windows.Forms.Label eInstallationMode1;
        private System.Windows.Forms.Label eVersion;
        private System.Windows.Forms.Label lbWebSocket;
        private System.Windows.Forms.Label lbREST;
        private System.Windows.Forms.Label lbInstallationMode1;
        private System.Windows.Forms.Label lbServiceRunning;
        private System.Windows.Forms.Panel pServiceNotRunning;
        private System.Windows.Forms.Label lbServiceNotRunning;
        private System.Windows.Forms.Label eExecutionMode;
        private System.Windows.Forms.Label lbExecutionMode;
        private System.Windows.Forms.Label lbInstallationMode2;
        private System.Windows.Forms.Label eInstallationMode2;
        private System.Windows.Forms.Label lbInstalled;
        private System.Windows.Forms.Panel pServiceNotInstalled;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label lbServiceNotInstalled;
        private System.Windows.Forms.PictureBox imgBackground;
        private System.Windows.Forms.Label lbLibraryVersion;
    }
}
