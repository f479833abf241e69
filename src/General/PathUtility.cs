using System;
using System.IO;
using System.Security.AccessControl;

namespace JaldeLio.RDP.Client.Updater.General
{
    public static class PathUtility
    {
        /// <summary>
        /// True when a file can be created and removed in the folder.
        /// </summary>
        public static bool HasWritePermission(string path)
        {
            try
            {
                var file = Path.Combine(path, Path.GetRandomFileName());
                File.Create(file).Dispose();
                File.Delete(file);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Grants the Windows account modify rights on the folder and what it holds; false where
        /// that can't be done (no administrator, or not Windows).
        /// </summary>
        public static bool SetWritePermissions(string path, string account)
        {
            try
            {
                var directory = new DirectoryInfo(path);
                var security = directory.GetAccessControl();
                security.AddAccessRule(new FileSystemAccessRule(account, FileSystemRights.Modify,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
                directory.SetAccessControl(security);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
