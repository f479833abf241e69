/*
 * Installs or updates a client into a target directory and reports each outcome as a result object
 * instead of throwing. RunAsync runs the steps in a fixed order. It makes sure the directory
 * exists and is writable, stops processes started from executables under it, downloads an archive,
 * unpacks it over the directory and deletes it, then creates a shortcut when no launcher install
 * is found. Each step catches its own exceptions, and RunAsync stops at the first step that does
 * not succeed.
 */
#region usings

using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading.Tasks;
using JaldeLio.RDP.Client.Updater.Enums;
using JaldeLio.RDP.Client.Updater.General;

#endregion

namespace JaldeLio.RDP.Client.Updater.Core
{
    public class ClientUpdater : IClientUpdater
    {
        /// <summary>
        /// Restart means the install directory could not be made writable under the current rights;
        /// errors are carried separately as exceptions.
        /// </summary>
        public enum UpdateStatuses
        {
            Failed,
            Restart,
            Success
        }

        public async Task<Result<UpdateStatuses>> RunAsync(UpdateParameters parameters)
        {
            try
            {
                var directoryResult = CreateDirectory(parameters);
                // Any status other than Success, Restart included, is returned as is, so nothing
                // is downloaded.
                if (directoryResult.Item != UpdateStatuses.Success) return directoryResult;

                // Runs before extraction so that files held by running executables can be
                // overwritten. Its boolean result is not checked.
                KillRunningApplications(parameters.InstallDirectory);

                var downloaded = await DownloadAsync(parameters);
                if (!downloaded.Success) return new Result<UpdateStatuses>(downloaded.Error);

                var extracted = ExtractZip(parameters);
                if (!extracted.Success) return new Result<UpdateStatuses>(extracted.Error);

                // The found directory is discarded; only a null or empty result leads to shortcut
                // creation.
                var launcherDirectory = Shortcut.FindInstall(out _, UpdateParameters.LAUNCHER_EXE);
                if (string.IsNullOrEmpty(launcherDirectory))
                    Shortcut.Create(parameters.GetLauncher(), "JaldeLio RDP", "JaldeLio");

                return new Result<UpdateStatuses>(UpdateStatuses.Success);
            }
            catch (Exception ex)
            {
                return new Result<UpdateStatuses>(ex);
            }
        }

        private Result<UpdateStatuses> CreateDirectory(UpdateParameters parameters)
        {
            try
            {
                if (!Directory.Exists(parameters.InstallDirectory))
                {
                    Directory.CreateDirectory(parameters.InstallDirectory);
                }

                if (!PathUtility.HasWritePermission(parameters.InstallDirectory))
                {
                    // When the current user lacks write access, the code tries to grant it to the
                    // USERS group. If that also fails, the result is Restart rather than an error.
                    if (!PathUtility.SetWritePermissions(parameters.InstallDirectory, "USERS"))
                    {
                        return new Result<UpdateStatuses>(UpdateStatuses.Restart);
                    }
                }

                return new Result<UpdateStatuses>(UpdateStatuses.Success);
            }
            catch (UnauthorizedAccessException)
            {
                // Raised when the directory itself cannot be created, and handled like a failed
                // permission change.
                return new Result<UpdateStatuses>(UpdateStatuses.Restart);
            }
            catch (Exception ex)
            {
                return new Result<UpdateStatuses>(ex);
            }
        }

        private bool KillRunningApplications(string path)
        {
            try
            {
                var current = Process.GetCurrentProcess();
                var executables = Directory.GetFiles(path, "*.exe", SearchOption.AllDirectories);
                foreach (var executable in executables)
                {
                    var processName = Path.GetFileNameWithoutExtension(executable);
                    var foundProcesses = Process.GetProcessesByName(processName);
                    foreach (var instance in foundProcesses)
                    {
                        // Skips the updater's own process when its name matches an executable in
                        // the directory.
                        if (instance.Id == current.Id) continue;
                        try
                        {
                            // A name match alone is not enough: only processes whose main module
                            // path starts with the install path are killed. Reading MainModule can
                            // throw, so each instance has its own catch and the loop goes on.
                            if (instance.MainModule?.FileName?.StartsWith(path) == true)
                            {
                                instance.Kill();
                                // Waits until the process has exited and released its files before
                                // the download and extraction start.
                                instance.WaitForExit();
                            }
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine(ex.ToString());
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.ToString());
                return false;
            }
        }

        private async Task<IResult> DownloadAsync(UpdateParameters parameters)
        {
            try
            {
                var osArchitecture = Environment.Is64BitOperatingSystem ? Architectures.x64 : Architectures.x86;
                var url = GetBaseUrl() + "api/Client/DownloadUpdate/?uniqueId={0}&currentVersion={1}&updateType={2}&osArchitecture={3}";
                // The device id and version are URL-encoded; the enums are sent as integers, so a
                // 64-bit OS sends the integer value of Architectures.x64.
                url = string.Format(url, WebUtility.UrlEncode(parameters.DeviceId),
                    WebUtility.UrlEncode(parameters.CurrentVersion), (int)UpdateTypes.Client, (int)osArchitecture);

                var zipFile = parameters.GetDownloadZipFile();
                // Removes an archive left over from an earlier run before the download reuses the
                // same path.
                if (File.Exists(zipFile))
                {
                    File.Delete(zipFile);
                }

                using (var client = new WebClient())
                {
                    await client.DownloadFileTaskAsync(url, zipFile);
                }

                return new Result();
            }
            catch (Exception ex)
            {
                return new Result(ex);
            }
        }

        private IResult ExtractZip(UpdateParameters parameters)
        {
            try
            {
                var file = parameters.GetDownloadZipFile();
                var baseDirectory = Path.GetFullPath(parameters.InstallDirectory);
                // The trailing separator makes the prefix test exact: without it, C:\AppX would
                // pass a check against C:\App.
                if (!baseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    baseDirectory += Path.DirectorySeparatorChar;
                }

                using (var archive = ZipFile.OpenRead(file))
                {
                    foreach (var entry in archive.Entries)
                    {
                        // GetFullPath resolves ".." segments, so an entry like "../x.exe" lands
                        // outside baseDirectory. That throws and ends the extraction, and entries
                        // already written stay in place.
                        var entryPath = Path.GetFullPath(Path.Combine(baseDirectory, entry.FullName));
                        if (!entryPath.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException(
                                $"Archive entry '{entry.FullName}' resolves outside of the install directory.");
                        }

                        // Entries ending in a slash are directories. For files, parent folders are
                        // created first and existing files are overwritten.
                        if (entry.FullName.EndsWith("/"))
                        {
                            Directory.CreateDirectory(entryPath);
                        }
                        else
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(entryPath));
                            entry.ExtractToFile(entryPath, true);
                        }
                    }
                }

                // Reached only after a full extraction; on an exception the archive stays until
                // the next download removes it.
                if (File.Exists(file))
                {
                    File.Delete(file);
                }

                return new Result();
            }
            catch (Exception ex)
            {
                return new Result(ex);
            }
        }

        private string GetBaseUrl()
        {
            // The environment variable overrides the built-in base URL, and its value must end
            // with a slash because the API path is appended directly.
            return Environment.GetEnvironmentVariable("JALDELIO_UPDATE_URL") ?? "https://updates.example/";
        }
    }
}
