/*
 * Opens a file or folder to every local user. On Unix and macOS it sets the mode bits with chmod;
 * elsewhere it adds an Allow Modify rule for the Everyone group to the existing access control
 * list and writes the whole list back. The platform check runs on each call.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CommonLibrary
{
    /// <summary>
    /// Gives every user modify rights on files and folders that all users of the machine share:
    /// an Everyone rule on Windows, read-write mode bits for all where there are no ACLs (Unix).
    /// </summary>
    public static class FileHelper
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, uint mode);

        private static bool IsUnix
        {
            get { return Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX; }
        }

        private static SecurityIdentifier Everyone
        {
            get { return new SecurityIdentifier(WellKnownSidType.WorldSid, null); }
        }

        public static void setFileWorldAccess(string file)
        {
            if (IsUnix)
            {
                // Octal 666 is 438: read and write for owner, group and others, replacing the old
                // mode, with execute for no one.
                chmod(file, Convert.ToUInt32("666", 8));
                return;
            }
            FileSecurity security = File.GetAccessControl(file);
            security.AddAccessRule(new FileSystemAccessRule(Everyone, FileSystemRights.Modify, AccessControlType.Allow));
            File.SetAccessControl(file, security);
        }

        public static void setDirWorldAccess(string dir)
        {
            if (IsUnix)
            {
                // Octal 777 is 511; the added execute bit lets anyone enter the folder.
                chmod(dir, Convert.ToUInt32("777", 8));
                return;
            }
            DirectorySecurity security = Directory.GetAccessControl(dir);
            // The inheritance flags pass the rule on to the folder's subfolders and files.
            security.AddAccessRule(new FileSystemAccessRule(Everyone, FileSystemRights.Modify,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            Directory.SetAccessControl(dir, security);
        }
    }
}
