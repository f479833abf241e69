/*
 * Turns command-line arguments into the install directory, current version and device id that an
 * update run needs, and builds file paths inside that directory. The constructor parses at once.
 * When no -dir value is given, GetInstallDirectory asks Shortcut.FindInstall for an existing
 * client install and deletes the first shortcut file it reports, if that file exists. Otherwise it
 * falls back to a fixed folder. The path helpers combine names with InstallDirectory, so they rely
 * on that value being set.
 */
using System;
using System.IO;

namespace JaldeLio.RDP.Client.Updater.Core
{
    public class UpdateParameters
    {
        public const string LAUNCHER_EXE = "JaldeLio.RDP.Client.Launcher.exe";
        public const string CLIENT_EXE = "JaldeLio.RDP.Client.exe";
        public const string DOWNLOAD_ZIP = "JaldeLio.RDP.Client.zip";

        public string InstallDirectory { get; set; }

        public string CurrentVersion { get; set; }

        public string DeviceId { get; set; }

        public UpdateParameters(string[] args)
        {
            Parse(args);
        }

        /// <summary>
        /// A missing or empty -v value marks the run as a new install.
        /// </summary>
        public bool IsNewInstall()
        {
            return string.IsNullOrEmpty(CurrentVersion);
        }

        /// <summary>
        /// Only the directory is required; version and device id may stay null.
        /// </summary>
        public bool Validate()
        {
            if (string.IsNullOrEmpty(InstallDirectory))
            {
                return false;
            }
            else return true;
        }

        public string GetDownloadZipFile()
        {
            return Path.Combine(InstallDirectory, DOWNLOAD_ZIP);
        }

        public string GetLogFile()
        {
            return Path.Combine(InstallDirectory, "install.log");
        }

        public string GetLauncher()
        {
            return GetLauncher(InstallDirectory);
        }

        private string GetLauncher(string directory)
        {
            return Path.Combine(directory, LAUNCHER_EXE);
        }

        private string GetClient(string directory)
        {
            return Path.Combine(directory, CLIENT_EXE);
        }

        private void Parse(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                // The last token has no value after it, so it is skipped, which also keeps
                // args[i+1] in range; e.g. in "-dir C:\x -v" the -v is ignored.
                if (i == args.Length -1)
                {
                    continue;
                }

                // Flags match case-insensitively, unknown tokens are ignored, and a repeated flag
                // keeps its last value.
                switch(args[i].ToLower())
                {
                    case "-dir":
                        InstallDirectory = args[i+1];
                        break;
                    case "-v":
                        CurrentVersion = args[i+1];
                        break;
                    case "-d":
                        DeviceId = args[i+1];
                        break;
                }
            }

            if (string.IsNullOrEmpty(InstallDirectory))
            {
                InstallDirectory = GetInstallDirectory();
            }
        }

        private string GetInstallDirectory()
        {
            string directory = Shortcut.FindInstall(out string shortcut, new string[] { CLIENT_EXE });
            
            if (File.Exists(shortcut))
            {
                File.Delete(shortcut);
            }

            // A found directory is used only if the client executable exists in it.
            if (File.Exists(GetClient(directory)))
            {
                return directory;
            }
            else
            {
                directory = Shortcut.FindInstall(out shortcut, new string[] { LAUNCHER_EXE });

                if (File.Exists(GetClient(directory)))
                {
                    return directory;
                }
                else
                {
                    return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Programs\\JaldeLio\\";
                }
            }
        }
    }
}
