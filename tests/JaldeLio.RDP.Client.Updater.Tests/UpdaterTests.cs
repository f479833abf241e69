using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using JaldeLio.RDP.Client.Updater.Core;
using JaldeLio.RDP.Client.Updater.Stubs;
using Xunit;

namespace JaldeLio.RDP.Client.Updater.Tests
{
    /// <summary>
    /// Runs the built updater against the update-server stand-in, with HOME (and so the desktop)
    /// in a temporary folder.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// xUnit builds one instance per test, so every test gets a fresh root and an empty
        /// desktop.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory().FullName;
        private readonly string desktop;

        public UpdaterTests()
        {
            // This is set before any shortcut is read or written, and the child processes started
            // by Run inherit it.
            Environment.SetEnvironmentVariable("HOME", root);
            desktop = Directory.CreateDirectory(Path.Combine(root, "Desktop")).FullName;
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private string Folder(string name, params string[] files)
        {
            var folder = Directory.CreateDirectory(Path.Combine(root, name)).FullName;
            foreach (var file in files)
            {
                // Each file is a script that creates "launched" next to itself when run; the user
                // execute bit is set so the updater can start it.
                File.WriteAllText(Path.Combine(folder, file), "#!/bin/sh\ntouch \"$(dirname \"$0\")/launched\"\n");
                File.SetUnixFileMode(Path.Combine(folder, file), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
            return folder;
        }

        private string Serve(string release = null)
        {
            if (release == null)
            {
                // The default release holds the client and the launcher plus lib/a.dll, so the
                // package contains a nested folder.
                release = Folder("release", UpdateParameters.CLIENT_EXE, UpdateParameters.LAUNCHER_EXE);
                File.WriteAllText(Path.Combine(Folder("release/lib"), "a.dll"), "a");
            }
            // Port 0 lets the OS pick a free port. The probe is stopped again so that HttpListener
            // can bind to that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = UpdateServer.Start(port.ToString());
            // The thread is a background thread, so the endless Serve loop does not keep the test
            // host alive.
            new Thread(() => UpdateServer.Serve(listener, release)) { IsBackground = true }.Start();
            return $"http://127.0.0.1:{port}/";
        }

        private static (int, string) Run(string url, params string[] args)
        {
            // Stdout is read to the end before WaitForExit, so a full pipe cannot block the child.
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "JaldeLio.RDP.Client.Updater"), args) { RedirectStandardOutput = true };
            start.Environment["JALDELIO_UPDATE_URL"] = url;
            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        [Fact]
        public void InstallsPackageIntoNewFolderAndMakesLauncherShortcut()
        {
            var queries = new StringWriter();
            Console.SetOut(queries);
            var folder = Path.Combine(root, "new", "app");

            Assert.Equal(0, Run(Serve(), "-dir", folder, "-v", "1.2", "-d", "dev 1").Item1);

            // The device id "dev 1" arrives with its space encoded as "+".
            Assert.Contains("?uniqueId=dev+1&currentVersion=1.2&updateType=0&osArchitecture=0", queries.ToString());
            Assert.True(File.Exists(Path.Combine(folder, "lib", "a.dll")));
            // The downloaded package must be gone after it has been extracted.
            Assert.False(File.Exists(Path.Combine(folder, UpdateParameters.DOWNLOAD_ZIP)));
            Assert.Contains("Success", File.ReadAllText(Path.Combine(folder, "install.log")));
            Assert.Equal(folder, Shortcut.FindInstall(out var shortcut, UpdateParameters.LAUNCHER_EXE));
            Assert.Equal(Path.Combine(desktop, "JaldeLio RDP.lnk"), shortcut);
        }

        [Fact]
        public void StopsProgramsRunningFromFolder()
        {
            var folder = Folder("app", UpdateParameters.CLIENT_EXE);
            // /bin/sleep is copied under the client's name, so a client process runs from the
            // folder. It would sleep for 60 s unless the updater stops it within the 5 s wait.
            File.Copy("/bin/sleep", Path.Combine(folder, "JaldeLio.RDP.Client"));
            using (var client = Process.Start(Path.Combine(folder, "JaldeLio.RDP.Client"), "60"))
            {
                Run(Serve(), "-dir", folder, "-v", "1", "-d", "x");

                Assert.True(client.WaitForExit(5000));
            }
        }

        [Fact]
        public void KeepsExistingLauncherShortcut()
        {
            var folder = Folder("app");
            // The launcher shortcut already exists under another name. Mine.lnk as the only file
            // proves that no second shortcut was made.
            Shortcut.Create(Path.Combine(folder, UpdateParameters.LAUNCHER_EXE), "Mine", "x");

            Run(Serve(), "-dir", folder, "-v", "1", "-d", "x");

            Assert.Equal(new[] { Path.Combine(desktop, "Mine.lnk") }, Directory.GetFiles(desktop));
        }

        [Fact]
        public void FindsFolderFromClientShortcutAndDeletesIt()
        {
            var folder = Folder("app", UpdateParameters.CLIENT_EXE);
            // No -dir is given, so the folder must come from this shortcut, which is then deleted.
            Shortcut.Create(Path.Combine(folder, UpdateParameters.CLIENT_EXE), "Client", "x");

            Assert.Equal(0, Run(Serve(), "-v", "1", "-d", "x").Item1);

            Assert.True(File.Exists(Path.Combine(folder, "install.log")));
            Assert.False(File.Exists(Path.Combine(desktop, "Client.lnk")));
        }

        [Fact]
        public void FallsBackToLauncherShortcutWhenClientShortcutFolderLacksClient()
        {
            // This shortcut's folder holds no client file, so the launcher shortcut must win. The
            // Client shortcut is removed by the constructor alone.
            Shortcut.Create(Path.Combine(Folder("old"), UpdateParameters.CLIENT_EXE), "Client", "x");
            var folder = Folder("app", UpdateParameters.CLIENT_EXE);
            Shortcut.Create(Path.Combine(folder, UpdateParameters.LAUNCHER_EXE), "Launcher", "x");

            Assert.Equal(folder, new UpdateParameters(new[] { "-v", "1" }).InstallDirectory);
            Assert.False(File.Exists(Path.Combine(desktop, "Client.lnk")));
        }

        [Fact]
        public void FindInstallSkipsUnreadableFilesAndReadsTargetIdList()
        {
            // Plain text fails the header check or throws inside ReadTarget, so the file is
            // skipped.
            File.WriteAllText(Path.Combine(desktop, "a.lnk"), "not a shortcut");
            Shortcut.Create("/opt/app/" + UpdateParameters.CLIENT_EXE, "b", "x");
            var data = File.ReadAllBytes(Path.Combine(desktop, "b.lnk"));
            // This sets HAS_LINK_TARGET_ID_LIST and inserts an ID list at offset 76: size 2, then
            // two bytes. ReadTarget must skip 2 + 2 = 4 bytes to reach LinkInfo, whose offsets are
            // relative to LinkInfo itself and so stay valid.
            data[20] |= 0x01;
            var windows = new MemoryStream();
            windows.Write(data, 0, 76);
            windows.Write(new byte[] { 2, 0, 0xFF, 0xFF });
            windows.Write(data, 76, data.Length - 76);
            File.WriteAllBytes(Path.Combine(desktop, "b.lnk"), windows.ToArray());

            // The target is "/opt/app/" plus the client name, and its directory is "/opt/app".
            Assert.Equal("/opt/app", Shortcut.FindInstall(out _, UpdateParameters.CLIENT_EXE));
        }

        [Fact]
        public void StartsLauncherAfterNewInstall()
        {
            var folder = Path.Combine(root, "app");

            Assert.Equal(0, Run(Serve(), "-dir", folder, "-d", "x").Item1);

            // The updater does not wait for the launcher, so the test polls for the file the
            // script creates.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(folder, "launched")), 5000));
        }

        [Fact]
        public void RestartsWhenFolderIsNotWritable()
        {
            // /proc/1 refuses new files, so the updater reports Restart and exits with 1.
            var (exitCode, output) = Run(Serve(), "-dir", "/proc/1", "-v", "1", "-d", "x");

            Assert.Equal(1, exitCode);
            Assert.Contains("Restart", output);
        }

        [Fact]
        public void FailsWhenServerIsMissingOrAnswers404()
        {
            var folder = Folder("app");

            Assert.Equal(1, Run("http://127.0.0.1:1/", "-dir", folder, "-v", "1", "-d", "x").Item1);
            Assert.Equal(1, Run(Serve() + "missing/", "-dir", folder, "-v", "1", "-d", "x").Item1);

            // Two log lines each containing "Failed" split into 3 parts, giving a count of 2.
            Assert.Equal(2, File.ReadAllText(Path.Combine(folder, "install.log")).Split("Failed").Length - 1);
        }

        [Fact]
        public void FailsOnPackageThatIsNotAZipOrLeavesFolder()
        {
            var folder = Folder("app");
            var package = Path.Combine(root, "package.zip");
            File.WriteAllText(package, "not a zip");
            // A package file is served unchanged, so these bytes reach the updater as a broken
            // zip.
            Assert.Equal(1, Run(Serve(package), "-dir", folder, "-v", "1", "-d", "x").Item1);

            File.Delete(package);
            using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
            {
                // Extracted into root/app, this entry would resolve to root/outside.txt, so the
                // updater must refuse it.
                zip.CreateEntry("../outside.txt");
            }
            var (exitCode, output) = Run(Serve(package), "-dir", folder, "-v", "1", "-d", "x");

            Assert.Equal(1, exitCode);
            Assert.Contains("outside of the install directory", output);
            Assert.False(File.Exists(Path.Combine(root, "outside.txt")));
        }

        [Fact]
        public void OptionsIgnoreCaseAndLastValueWinsAndFinalOptionIsSkipped()
        {
            // "-DIR" matches "-dir", and the later "b" replaces "a". The trailing "-d" has no
            // value and is skipped, leaving DeviceId null.
            var parameters = new UpdateParameters(new[] { "-DIR", "a", "-dir", "b", "-V", "1", "-d" });

            Assert.Equal("b", parameters.InstallDirectory);
            Assert.Equal("1", parameters.CurrentVersion);
            Assert.Null(parameters.DeviceId);
        }
    }
}
