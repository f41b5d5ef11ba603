using System;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using ElraRex.classes;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ElraRex
{
    public partial class FrmBrowser : Form
    {
        #region Clean up File
        private void TryDeleteTempFile(string path)
        {
            try
            {
                // Empty or null paths and files already gone are skipped; a locked or protected
                // file throws and is left in place by the catch below.
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // Silently ignore any exceptions
            }
        }
        #endregion
        public void GiveFilePermission(string fileName)
        {
            // Turned off by setting, the file keeps its current access list and nothing is read or
            // written.
            if (!clsSettings.bGivePermission)
            {
                return;
            }

            // Get the existing file permissions
            FileSecurity fileSecurity = File.GetAccessControl(fileName);

            // Check if the "Everyone" group already has the desired permission
            AuthorizationRuleCollection accessRules = fileSecurity.GetAccessRules(true, true, typeof(NTAccount));
            // Any inherited or explicit rule with full control counts, since both kinds are read
            // above.
            bool hasFullControl = false;

            foreach (FileSystemAccessRule accessRule in accessRules)
            {
                // The check looks only for an Allow-or-Deny rule whose name reads exactly
                // "Everyone"; on a non-English Windows the group has a localized name, so the
                // match can fail and a rule gets added again.
                if (accessRule.IdentityReference.Value == "Everyone" && accessRule.FileSystemRights.HasFlag(FileSystemRights.FullControl))
                {
                    hasFullControl = true;
                    break;
                }
            }

            // If the "Everyone" group doesn't have full control, add the permission
            if (!hasFullControl)
            {
                // Add a new access rule for the "Everyone" group with Full control
                fileSecurity.AddAccessRule(new FileSystemAccessRule("Everyone", FileSystemRights.FullControl, AccessControlType.Allow));

                // Apply the updated access control list to the file
                File.SetAccessControl(fileName, fileSecurity);
                Console.WriteLine("Permissions successfully granted to Everyone!");
            }
            else
            {
                Console.WriteLine("Everyone already has full control.");
            }
        }
    }
}
