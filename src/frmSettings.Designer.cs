namespace ElraRex
{
    partial class frmSettings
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
            this.lblWebAddress = new System.Windows.Forms.Label();
            this.txtWebAddress = new System.Windows.Forms.TextBox();
            this.chkUseSaveAs = new System.Windows.Forms.CheckBox();
            this.lblPostProcessorDelay = new System.Windows.Forms.Label();
            this.txtPostProcessorDelay = new System.Windows.Forms.TextBox();
            this.chkGivePermission = new System.Windows.Forms.CheckBox();
            this.lblUserName = new System.Windows.Forms.Label();
            this.txtUserName = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.btnSave = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnRefresh = new System.Windows.Forms.Button();
            this.btnResetPermission = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblWebAddress
            // 
            this.lblWebAddress.AutoSize = true;
            this.lblWebAddress.Location = new System.Drawing.Point(12, 18);
            this.lblWebAddress.Name = "lblWebAddress";
            this.lblWebAddress.TabIndex = 0;
            this.lblWebAddress.Text = "Web address:";
            // 
            // txtWebAddress
            // 
            this.txtWebAddress.Location = new System.Drawing.Point(160, 15);
            this.txtWebAddress.Name = "txtWebAddress";
            this.txtWebAddress.Size = new System.Drawing.Size(340, 20);
            this.txtWebAddress.TabIndex = 1;
            // 
            // chkUseSaveAs
            // 
            this.chkUseSaveAs.AutoSize = true;
            this.chkUseSaveAs.Location = new System.Drawing.Point(160, 45);
            this.chkUseSaveAs.Name = "chkUseSaveAs";
            this.chkUseSaveAs.TabIndex = 2;
            this.chkUseSaveAs.Text = "Ask where to save each export (Save As)";
            this.chkUseSaveAs.UseVisualStyleBackColor = true;
            // 
            // lblPostProcessorDelay
            // 
            this.lblPostProcessorDelay.AutoSize = true;
            this.lblPostProcessorDelay.Location = new System.Drawing.Point(12, 78);
            this.lblPostProcessorDelay.Name = "lblPostProcessorDelay";
            this.lblPostProcessorDelay.TabIndex = 3;
            this.lblPostProcessorDelay.Text = "Post-processor delay (s):";
            // 
            // txtPostProcessorDelay
            // 
            this.txtPostProcessorDelay.Location = new System.Drawing.Point(160, 75);
            this.txtPostProcessorDelay.Name = "txtPostProcessorDelay";
            this.txtPostProcessorDelay.Size = new System.Drawing.Size(340, 20);
            this.txtPostProcessorDelay.TabIndex = 4;
            // 
            // chkGivePermission
            // 
            this.chkGivePermission.AutoSize = true;
            this.chkGivePermission.Location = new System.Drawing.Point(160, 105);
            this.chkGivePermission.Name = "chkGivePermission";
            this.chkGivePermission.TabIndex = 5;
            this.chkGivePermission.Text = "Give everyone full control of exported files";
            this.chkGivePermission.UseVisualStyleBackColor = true;
            // 
            // lblUserName
            // 
            this.lblUserName.AutoSize = true;
            this.lblUserName.Location = new System.Drawing.Point(12, 138);
            this.lblUserName.Name = "lblUserName";
            this.lblUserName.TabIndex = 6;
            this.lblUserName.Text = "User name:";
            // 
            // txtUserName
            // 
            this.txtUserName.Location = new System.Drawing.Point(160, 135);
            this.txtUserName.Name = "txtUserName";
            this.txtUserName.Size = new System.Drawing.Size(340, 20);
            this.txtUserName.TabIndex = 7;
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new System.Drawing.Point(12, 168);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.TabIndex = 8;
            this.lblPassword.Text = "Password:";
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(160, 165);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.Size = new System.Drawing.Size(340, 20);
            this.txtPassword.TabIndex = 9;
            this.txtPassword.UseSystemPasswordChar = true;
            // 
            // btnSave
            // 
            this.btnSave.Location = new System.Drawing.Point(12, 205);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(75, 23);
            this.btnSave.TabIndex = 10;
            this.btnSave.Text = "Save";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(93, 205);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 11;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnRefresh
            // 
            this.btnRefresh.Location = new System.Drawing.Point(250, 205);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new System.Drawing.Size(100, 23);
            this.btnRefresh.TabIndex = 12;
            this.btnRefresh.Text = "Refresh page";
            this.btnRefresh.UseVisualStyleBackColor = true;
            this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
            // 
            // btnResetPermission
            // 
            this.btnResetPermission.Location = new System.Drawing.Point(356, 205);
            this.btnResetPermission.Name = "btnResetPermission";
            this.btnResetPermission.Size = new System.Drawing.Size(160, 23);
            this.btnResetPermission.TabIndex = 13;
            this.btnResetPermission.Text = "Reset download permission";
            this.btnResetPermission.UseVisualStyleBackColor = true;
            this.btnResetPermission.Click += new System.EventHandler(this.btnResetPermission_Click);
            // 
            // frmSettings
            // 
            this.AcceptButton = this.btnSave;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(530, 240);
            this.Controls.Add(this.btnResetPermission);
            this.Controls.Add(this.btnRefresh);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.lblPassword);
            this.Controls.Add(this.txtUserName);
            this.Controls.Add(this.lblUserName);
            this.Controls.Add(this.chkGivePermission);
            this.Controls.Add(this.txtPostProcessorDelay);
            this.Controls.Add(this.lblPostProcessorDelay);
            this.Controls.Add(this.chkUseSaveAs);
            this.Controls.Add(this.txtWebAddress);
            this.Controls.Add(this.lblWebAddress);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmSettings";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Application Settings";
            this.Load += new System.EventHandler(this.frmSettings_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label lblWebAddress;
        private System.Windows.Forms.TextBox txtWebAddress;
        private System.Windows.Forms.CheckBox chkUseSaveAs;
        private System.Windows.Forms.Label lblPostProcessorDelay;
        private System.Windows.Forms.TextBox txtPostProcessorDelay;
        private System.Windows.Forms.CheckBox chkGivePermission;
        private System.Windows.Forms.Label lblUserName;
        private System.Windows.Forms.TextBox txtUserName;
        private System.Windows.Forms.Label lblPassword;
        private System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.Button btnSave;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnRefresh;
        private System.Windows.Forms.Button btnResetPermission;
    }
}
