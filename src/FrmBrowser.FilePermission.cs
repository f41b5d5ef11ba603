using System;
using System.Windows.Forms;
using ElraRex.classes;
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

            // Check if the "Everyone" group already has the desired permission. The group is
            // named by its SID, which is the same in every Windows language.
            SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            AuthorizationRuleCollection accessRules = fileSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier));
            // Any inherited or explicit rule with read access counts, since both kinds are read
            // above.
            bool hasReadAccess = false;

            foreach (FileSystemAccessRule accessRule in accessRules)
            {
                // The check looks for an Allow-or-Deny rule of the "Everyone" group.
                if (accessRule.IdentityReference == everyone && accessRule.FileSystemRights.HasFlag(FileSystemRights.ReadAndExecute))
                {
                    hasReadAccess = true;
                    break;
                }
            }

            // If the "Everyone" group can't read the file, add the permission
            if (!hasReadAccess)
            {
                // Add a new access rule for the "Everyone" group with read access only: other
                // accounts can open the file, but not change it or its permissions
                fileSecurity.AddAccessRule(new FileSystemAccessRule(everyone, FileSystemRights.ReadAndExecute, AccessControlType.Allow));

                // Apply the updated access control list to the file
                File.SetAccessControl(fileName, fileSecurity);
                Console.WriteLine("Permissions successfully granted to Everyone!");
            }
            else
            {
                Console.WriteLine("Everyone already has read access.");
            }
        }
    }
}
