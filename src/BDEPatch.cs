/*
 * Runs a one-time elevated patch. It first confirms the user holds the Administrator role, then
 * deletes the BDEPatch value from the machine Run key and creates the share directory. It grants
 * the built-in Users group full control on that directory and passes it to the native library's
 * net-directory and shared-memory setters. A second, best-effort stage grants the same rights on
 * the path the library reports for an alias, and then a success message is shown. A failure in the
 * first stage shows an error and exits instead.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.Principal;
using System.Windows.Forms;
using System.Security.AccessControl;
using System.Text;
using Microsoft.Win32;

namespace BDEPatch
{
    static class BDEPatch
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);

            // Under UAC a process started without elevation carries a filtered token, so this is
            // false even for an administrator account.
            bool isElevated = principal.IsInRole(WindowsBuiltInRole.Administrator);
            if (!isElevated)
            {
                MessageBox.Show(null,
                        "You need to login as Administrator to complete iMett Galileo Patch",
                        null,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning
                    );
                Environment.Exit(0);
            }

            try
            {
                // The Run value is removed first, and DeleteValue with false does not throw when
                // the value is already absent.
                unscheduleBDEPatch();
                String path = "c:\\BDEShare";

                createDirectory(path);
                // This must follow createDirectory, because GetAccessControl needs an existing
                // directory.
                setFullUsersPermission(path);

                BDETool.setNetDir(path);
                BDETool.setSharedMemLocation();
            }
            catch (Exception)
            {
                MessageBox.Show(null,
                            "There is a problem patching BDE. Try reinstalling iMett Galileo",
                            null,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error
                        );
                Environment.Exit(0);
            }

            // All exceptions are swallowed here, so a missing alias or a failing ACL change never
            // blocks the success message.
            try
            {
                // now setback the iMETTGALILEO alias permission
                string path = getAliasPath();
                if (path != null)
                {
                    setFullUsersPermission(path);
                }
            }
            catch (Exception)
            {
            }

            MessageBox.Show(null,
                            "iMett Galileo successfully patched",
                            "Patch completed successfully",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information
                        );
            Environment.Exit(0);
        }

        private static void unscheduleBDEPatch()
        {
            using (RegistryKey registry = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
            {
                registry.DeleteValue("BDEPatch", false);
            }
            
        }

        private static String getAliasPath()
        {
            String alias = "iMETTGALILEO";

            int localSize = BDETool.pathSize(alias);

            // A size of 0 or less is treated as an unknown alias, and null makes the caller skip
            // the permission step.
            if (localSize > 0)
            {
                // The capacity is the size the library reported, giving the native call a writable
                // buffer of that length to fill.
                StringBuilder pathBuffer = new StringBuilder(localSize);
                BDETool.getAliasPath(alias, pathBuffer);
                return pathBuffer.ToString();
            }
            else
            {
                return null;
            }
        }

        private static void setFullUsersPermission(String path)
        {
            SecurityIdentifier usersSID = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            // Container and object inheritance with no propagation flags apply the rule to the
            // folder, its subfolders and its files.
            FileSystemAccessRule fullControl = new FileSystemAccessRule(
                identity: usersSID,
                fileSystemRights: FileSystemRights.FullControl,
                inheritanceFlags: InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                propagationFlags: PropagationFlags.None,
                type: AccessControlType.Allow
            );
            DirectorySecurity aclInfo = Directory.GetAccessControl(path);
            // The rule is added to the existing ACL, so the other entries on the folder are kept.
            aclInfo.AddAccessRule(fullControl);
            Directory.SetAccessControl(path, aclInfo);
        }

        private static void createDirectory(String path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }
    }

    /// <summary>
    /// These are P/Invoke entry points with default marshaling, so String and StringBuilder
    /// arguments pass as ANSI character buffers.
    /// </summary>
    public class BDETool
    {
        [DllImport("BDETool.dll")]
        public static extern void setNetDir(String sValue);

        [DllImport("BDETool.dll")]
        public static extern void setSharedMemLocation();

        [DllImport("BDETool.dll")]
        public static extern void getAliasPath(String alias, StringBuilder pathBuffer);

        [DllImport("BDETool.dll")]
        public static extern int pathSize(String alias);
    }
}
