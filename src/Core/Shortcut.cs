using System;
using System.IO;
using System.Linq;
using System.Text;

namespace JaldeLio.RDP.Client.Updater.Core
{
    /// <summary>
    /// Writes and reads Windows shortcuts (.lnk files, MS-SHLLINK) on the user's desktop.
    /// </summary>
    public static class Shortcut
    {
        private const int HEADER_SIZE = 0x4C;
        private const int HAS_LINK_TARGET_ID_LIST = 0x01;
        private const int HAS_LINK_INFO = 0x02;
        private const int HAS_NAME = 0x04;
        private const int IS_UNICODE = 0x80;

        /// <summary>
        /// Writes name.lnk to the desktop, pointing at target, with description as its NAME string.
        /// </summary>
        public static void Create(string target, string name, string description)
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory,
                Environment.SpecialFolderOption.Create);
            var basePath = Encoding.Latin1.GetBytes(target + "\0");
            using (var writer = new BinaryWriter(File.Create(Path.Combine(desktop, name + ".lnk"))))
            {
                writer.Write(HEADER_SIZE);
                writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                writer.Write(HAS_LINK_INFO | HAS_NAME | IS_UNICODE);
                // File attributes, times, size and icon index.
                writer.Write(new byte[36]);
                // ShowCommand: normal window.
                writer.Write(1);
                // Hot key and reserved fields.
                writer.Write(new byte[12]);

                // LinkInfo: size, header size, VolumeIDAndLocalBasePath, VolumeID offset,
                // LocalBasePath offset, no network link, CommonPathSuffix offset; then a VolumeID
                // of a fixed drive with an empty label.
                var localBasePathOffset = 0x1C + 0x11;
                foreach (var value in new[] { localBasePathOffset + basePath.Length + 1, 0x1C, 0x1,
                    0x1C, localBasePathOffset, 0, localBasePathOffset + basePath.Length, 0x11, 3, 0, 0x10 })
                {
                    writer.Write(value);
                }
                writer.Write((byte)0);
                writer.Write(basePath);
                writer.Write((byte)0);

                writer.Write((ushort)description.Length);
                writer.Write(Encoding.Unicode.GetBytes(description));
                writer.Write(0);
            }
        }

        /// <summary>
        /// Finds the first desktop shortcut whose target is one of the executables and returns the
        /// target's folder; string.Empty, with shortcut null, where there is none.
        /// </summary>
        public static string FindInstall(out string shortcut, params string[] executables)
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (Directory.Exists(desktop))
            {
                foreach (var file in Directory.GetFiles(desktop, "*.lnk"))
                {
                    var target = ReadTarget(file);
                    if (target != null && executables.Contains(Path.GetFileName(target), StringComparer.OrdinalIgnoreCase))
                    {
                        shortcut = file;
                        return Path.GetDirectoryName(target);
                    }
                }
            }

            shortcut = null;
            return string.Empty;
        }

        /// <summary>
        /// The target of a shortcut: LinkInfo's LocalBasePath and CommonPathSuffix; null for a file
        /// that isn't a readable shortcut.
        /// </summary>
        private static string ReadTarget(string file)
        {
            try
            {
                var data = File.ReadAllBytes(file);
                var flags = BitConverter.ToInt32(data, 20);
                if (BitConverter.ToInt32(data, 0) != HEADER_SIZE || (flags & HAS_LINK_INFO) == 0)
                {
                    return null;
                }

                var linkInfo = HEADER_SIZE;
                if ((flags & HAS_LINK_TARGET_ID_LIST) != 0)
                {
                    linkInfo += 2 + BitConverter.ToUInt16(data, HEADER_SIZE);
                }

                return ReadString(data, linkInfo + BitConverter.ToInt32(data, linkInfo + 16))
                    + ReadString(data, linkInfo + BitConverter.ToInt32(data, linkInfo + 24));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string ReadString(byte[] data, int start)
        {
            return Encoding.Latin1.GetString(data, start, Array.IndexOf(data, (byte)0, start) - start);
        }
    }
}
