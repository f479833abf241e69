/*
 * Reads the options, runs one update through ClientUpdater, and turns its status into the exit
 * code. If no install folder is known, it stops with 1 before contacting anything. Otherwise the
 * status and any error message are written to the console and appended to the folder's log file. A
 * Restart status starts this same executable again with the same arguments through the shell's
 * "runas" verb. A Success on a new install starts the launcher.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using JaldeLio.RDP.Client.Updater.Core;
using static JaldeLio.RDP.Client.Updater.Core.ClientUpdater;

namespace JaldeLio.RDP.Client.Updater
{
    /// <summary>
    /// Installs or updates the client: -dir folder, -v current version, -d device id.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            var parameters = new UpdateParameters(args);
            if (!parameters.Validate())
            {
                Console.WriteLine("No install folder was given or found.");
                return 1;
            }

            var result = await new ClientUpdater().RunAsync(parameters);
            // Error is null on success, so `?.` yields null and the line simply ends after the
            // status.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {result.Item} {result.Error?.Message}";
            Console.WriteLine(line);
            try
            {
                // A failed log write is only printed, so it never changes the status or the exit
                // code.
                File.AppendAllText(parameters.GetLogFile(), line + Environment.NewLine);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            if (result.Item == UpdateStatuses.Restart)
            {
                // Elevated, the run can grant the folder's rights.
                Start(new ProcessStartInfo(Environment.ProcessPath, args) { Verb = "runas", UseShellExecute = true });
            }
            else if (result.Item == UpdateStatuses.Success && parameters.IsNewInstall())
            {
                Start(new ProcessStartInfo(parameters.GetLauncher()));
            }

            // Restart also gives 1, even though an elevated run may already have been started.
            return result.Item == UpdateStatuses.Success ? 0 : 1;
        }

        private static void Start(ProcessStartInfo startInfo)
        {
            try
            {
                // A failed start, such as a refused elevation prompt, is only printed and does not
                // change the exit code.
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
    }
}
