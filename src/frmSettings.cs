/*
 * Loads the settings file into the dialog on Load. On Save it writes each field back one key at a
 * time, re-reads the settings and has the main form reload. The main form navigates anew only when
 * the web address changed and its CoreWebView2 already exists. The Refresh and reset-permission
 * buttons act on the main form without saving anything.
 */
using System;
using System.Windows.Forms;
using ElraRex.classes;

namespace ElraRex
{
    /// <summary>Settings > Application Settings: edits the user's settings file.</summary>
    public partial class frmSettings : Form
    {
        private FrmBrowser mainForm;

        public frmSettings(FrmBrowser _mainForm)
        {
            mainForm = _mainForm;
            InitializeComponent();
        }

        private void frmSettings_Load(object sender, EventArgs e)
        {
            // Reads from the file so the dialog shows saved values, not whatever the static fields
            // last held.
            clsSettings.ReadSettingsValues();
            txtWebAddress.Text = clsSettings.sWebAddress;
            chkUseSaveAs.Checked = clsSettings.bUseSaveAs;
            txtPostProcessorDelay.Text = clsSettings.sPostProcessorDelay;
            chkGivePermission.Checked = clsSettings.bGivePermission;
            txtUserName.Text = clsSettings.UserName;
            txtPassword.Text = clsSettings.PasswordEncrypt;
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            // Taken before the writes, because ReadSettingsValues below overwrites sWebAddress.
            string oldAddress = clsSettings.sWebAddress;
            // Only the address and the delay are trimmed; user name and password are saved exactly
            // as typed.
            clsSettings.UpdateSettingValue("webAddress", txtWebAddress.Text.Trim());
            clsSettings.UpdateSettingValue("useSaveAs", chkUseSaveAs.Checked);
            clsSettings.UpdateSettingValue("postProcessorDelay", txtPostProcessorDelay.Text.Trim());
            clsSettings.UpdateSettingValue("givePermission", chkGivePermission.Checked);
            clsSettings.UpdateSettingValue("userName", txtUserName.Text);
            clsSettings.UpdateSettingValue("password", txtPassword.Text);
            // The writes leave the static fields alone; this read brings them in line with the
            // file before the main form reloads.
            clsSettings.ReadSettingsValues();
            FrmBrowser.Log("settings saved from Settings");
            mainForm.Reload();
            // Without a CoreWebView2 there is nothing to navigate, so SetNavigation is skipped.
            if (clsSettings.sWebAddress != oldAddress && mainForm.webView.CoreWebView2 != null)
            {
                mainForm.SetNavigation();
            }
            Close();
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            mainForm.RefreshPage();
        }

        private async void btnResetPermission_Click(object sender, EventArgs e)
        {
            string result = await mainForm.ResetDownloadPermissionAsync();
            MessageBox.Show(this, result, "CalvaRix Browser", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
