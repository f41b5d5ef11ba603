namespace ElraRex
{
    partial class frmRelatedFiles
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmRelatedFiles));
            this.lstFolders = new System.Windows.Forms.ListBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.lstFiles = new System.Windows.Forms.ListBox();
            this.btnFolderAttach = new System.Windows.Forms.Button();
            this.btnFolderUnattach = new System.Windows.Forms.Button();
            this.btnFilesUnattach = new System.Windows.Forms.Button();
            this.btnFilesAttach = new System.Windows.Forms.Button();
            this.btnFilesKill = new System.Windows.Forms.Button();
            this.btnOpenFile = new System.Windows.Forms.Button();
            this.btnBrowse = new System.Windows.Forms.Button();
            this.btnPasteAll = new System.Windows.Forms.Button();
            this.btnCopyAll = new System.Windows.Forms.Button();
            this.btnClose = new System.Windows.Forms.Button();
            this.lblCaption = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lstFolders
            // 
            this.lstFolders.FormattingEnabled = true;
            this.lstFolders.Location = new System.Drawing.Point(15, 41);
            this.lstFolders.Name = "lstFolders";
            this.lstFolders.Size = new System.Drawing.Size(220, 199);
            this.lstFolders.TabIndex = 0;
            this.lstFolders.SelectedIndexChanged += new System.EventHandler(this.lstFolders_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 16);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(60, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "FOLDERS:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(259, 16);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(39, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "FILES:";
            // 
            // lstFiles
            // 
            this.lstFiles.FormattingEnabled = true;
            this.lstFiles.Location = new System.Drawing.Point(262, 41);
            this.lstFiles.Name = "lstFiles";
            this.lstFiles.Size = new System.Drawing.Size(220, 199);
            this.lstFiles.TabIndex = 3;
            this.lstFiles.SelectedIndexChanged += new System.EventHandler(this.lstFiles_SelectedIndexChanged);
            // 
            // btnFolderAttach
            // 
            this.btnFolderAttach.Location = new System.Drawing.Point(15, 246);
            this.btnFolderAttach.Name = "btnFolderAttach";
            this.btnFolderAttach.Size = new System.Drawing.Size(100, 23);
            this.btnFolderAttach.TabIndex = 4;
            this.btnFolderAttach.Text = "Attach ....";
            this.btnFolderAttach.UseVisualStyleBackColor = true;
            this.btnFolderAttach.Click += new System.EventHandler(this.btnFolderAttach_Click);
            // 
            // btnFolderUnattach
            // 
            this.btnFolderUnattach.Location = new System.Drawing.Point(15, 275);
            this.btnFolderUnattach.Name = "btnFolderUnattach";
            this.btnFolderUnattach.Size = new System.Drawing.Size(100, 23);
            this.btnFolderUnattach.TabIndex = 5;
            this.btnFolderUnattach.Text = "Unattach";
            this.btnFolderUnattach.UseVisualStyleBackColor = true;
            this.btnFolderUnattach.Click += new System.EventHandler(this.btnFolderUnattach_Click);
            // 
            // btnFilesUnattach
            // 
            this.btnFilesUnattach.Location = new System.Drawing.Point(262, 275);
            this.btnFilesUnattach.Name = "btnFilesUnattach";
            this.btnFilesUnattach.Size = new System.Drawing.Size(100, 23);
            this.btnFilesUnattach.TabIndex = 7;
            this.btnFilesUnattach.Text = "Unattach";
            this.btnFilesUnattach.UseVisualStyleBackColor = true;
            this.btnFilesUnattach.Click += new System.EventHandler(this.btnFilesUnattach_Click);
            // 
            // btnFilesAttach
            // 
            this.btnFilesAttach.Location = new System.Drawing.Point(262, 246);
            this.btnFilesAttach.Name = "btnFilesAttach";
            this.btnFilesAttach.Size = new System.Drawing.Size(100, 23);
            this.btnFilesAttach.TabIndex = 6;
            this.btnFilesAttach.Text = "Attach ....";
            this.btnFilesAttach.UseVisualStyleBackColor = true;
            this.btnFilesAttach.Click += new System.EventHandler(this.btnFilesAttach_Click);
            // 
            // btnFilesKill
            // 
            this.btnFilesKill.Location = new System.Drawing.Point(262, 304);
            this.btnFilesKill.Name = "btnFilesKill";
            this.btnFilesKill.Size = new System.Drawing.Size(100, 23);
            this.btnFilesKill.TabIndex = 8;
            this.btnFilesKill.Text = "Kill";
            this.btnFilesKill.UseVisualStyleBackColor = true;
            this.btnFilesKill.Click += new System.EventHandler(this.btnFilesKill_Click);
            // 
            // btnOpenFile
            // 
            this.btnOpenFile.Location = new System.Drawing.Point(488, 166);
            this.btnOpenFile.Name = "btnOpenFile";
            this.btnOpenFile.Size = new System.Drawing.Size(100, 23);
            this.btnOpenFile.TabIndex = 9;
            this.btnOpenFile.Text = "Open File";
            this.btnOpenFile.UseVisualStyleBackColor = true;
            this.btnOpenFile.Click += new System.EventHandler(this.btnOpenFile_Click);
            // 
            // btnBrowse
            // 
            this.btnBrowse.Location = new System.Drawing.Point(488, 195);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new System.Drawing.Size(100, 23);
            this.btnBrowse.TabIndex = 10;
            this.btnBrowse.Text = "Browse";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
            // 
            // btnPasteAll
            // 
            this.btnPasteAll.Location = new System.Drawing.Point(488, 304);
            this.btnPasteAll.Name = "btnPasteAll";
            this.btnPasteAll.Size = new System.Drawing.Size(100, 23);
            this.btnPasteAll.TabIndex = 11;
            this.btnPasteAll.Text = "Paste All";
            this.btnPasteAll.UseVisualStyleBackColor = true;
            // 
            // btnCopyAll
            // 
            this.btnCopyAll.Location = new System.Drawing.Point(488, 275);
            this.btnCopyAll.Name = "btnCopyAll";
            this.btnCopyAll.Size = new System.Drawing.Size(100, 23);
            this.btnCopyAll.TabIndex = 12;
            this.btnCopyAll.Text = "Copy All";
            this.btnCopyAll.UseVisualStyleBackColor = true;
            // 
            // btnClose
            // 
            this.btnClose.Location = new System.Drawing.Point(488, 356);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(100, 23);
            this.btnClose.TabIndex = 13;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // lblCaption
            // 
            this.lblCaption.AutoSize = true;
            this.lblCaption.Location = new System.Drawing.Point(12, 337);
            this.lblCaption.MinimumSize = new System.Drawing.Size(467, 40);
            this.lblCaption.Name = "lblCaption";
            this.lblCaption.Size = new System.Drawing.Size(467, 40);
            this.lblCaption.TabIndex = 14;
            this.lblCaption.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // frmRelatedFiles
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(603, 391);
            this.Controls.Add(this.lblCaption);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.btnCopyAll);
            this.Controls.Add(this.btnPasteAll);
            this.Controls.Add(this.btnBrowse);
            this.Controls.Add(this.btnOpenFile);
            this.Controls.Add(this.btnFilesKill);
            this.Controls.Add(this.btnFilesUnattach);
            this.Controls.Add(this.btnFilesAttach);
            this.Controls.Add(this.btnFolderUnattach);
            this.Controls.Add(this.btnFolderAttach);
            this.Controls.Add(this.lstFiles);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lstFolders);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimizeBox = false;
            this.Name = "frmRelatedFiles";
            this.Text = "RelatedFiles";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmRelatedFiles_FormClosing);
            this.Load += new System.EventHandler(this.frmRelatedFiles_Load);
            this.DragDrop += new System.Windows.Forms.DragEventHandler(this.frmRelatedFiles_DragDrop);
            this.DragEnter += new System.Windows.Forms.DragEventHandler(this.frmRelatedFiles_DragEnter);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ListBox lstFolders;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ListBox lstFiles;
        private System.Windows.Forms.Button btnFolderAttach;
        private System.Windows.Forms.Button btnFolderUnattach;
        private System.Windows.Forms.Button btnFilesUnattach;
        private System.Windows.Forms.Button btnFilesAttach;
        private System.Windows.Forms.Button btnFilesKill;
        private System.Windows.Forms.Button btnOpenFile;
        private System.Windows.Forms.Button btnBrowse;
        private System.Windows.Forms.Button btnPasteAll;
        private System.Windows.Forms.Button btnCopyAll;
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.Label lblCaption;
    }
}
