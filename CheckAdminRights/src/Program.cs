/*
 * Shows an information message box when the current user cannot be confirmed as a member of a
 * local group looked up by SID. Main calls MemberOfGroup once and shows nothing otherwise.
 */
using System;
using System.Windows.Forms;
using System.Security.Principal;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;

namespace CheckAdminRights
{
    static class Program
    {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        [STAThread]
        static void Main()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);

            // A false result, including one caused by a failed lookup, leads to the message.
            if (!MemberOfGroup())
                System.Windows.Forms.MessageBox.Show("Installation of the ActiveX server requires full administrator rights", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);

        }

        static bool MemberOfGroup()
        {
            bool FoundGrp = false;
            try
            {
                PrincipalContext oPrincipalContext = new PrincipalContext(ContextType.Machine);
                UserPrincipal oUserPrincipal = UserPrincipal.Current;
                // Looks the group up by SID in the local machine's account store, not by name.
                GroupPrincipal oGroupPrincipal = GroupPrincipal.FindByIdentity(oPrincipalContext, IdentityType.Sid, "S-1-5-32-544");

                // When the current user cannot be resolved, the membership check is skipped and
                // the result stays false.
                if (oUserPrincipal != null)
                {
                    if (oUserPrincipal.IsMemberOf(oGroupPrincipal))
                        FoundGrp = true;
                }
            }
            catch (Exception) { }
            // Any exception in the lookup is swallowed, so a failure returns false.
            return FoundGrp;
        }
    }
}
