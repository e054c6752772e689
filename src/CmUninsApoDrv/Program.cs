using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.ServiceProcess;

namespace CmUninsApoDrv
{
    class Program
    {
        static void DebugMessageWriteLine(string message)
        {
            Trace.WriteLine("[CM][CmUninsApoDrv] " + message);
        }

        static void Main(string[] args)
        {
            var service = new ServiceController($"Audiosrv");
            if (service.Status != ServiceControllerStatus.Stopped)
            {
                DebugMessageWriteLine($"Stopping the Audiosrv service...");
                service.Stop();
                // Polls once a second with no timeout, so a service that never reaches Stopped
                // keeps the program here indefinitely.
                while (service.Status != ServiceControllerStatus.Stopped)
                {
                    Thread.Sleep(1000);
                    service.Refresh();
                }
            }

            // APO
            UninstallComponet("APO", @"APO\02_APO");

            // Extension
            UninstallComponet("Extension",@"APO\01_EXTENSION");

            // The driver folder is chosen by OS build; only one of WIN11 or WIN10 is processed per
            // run.
            if(Helper.Tools.IsWin11OrAbove())
            {
                // Win11
                UninstallComponet("Driver", @"Driver\WIN11");
            }
            else
            {
                // Win10
                UninstallComponet("Driver", @"Driver\WIN10");
            }

            // Status is cached by ServiceController, so it is refreshed before deciding whether to
            // restart the audio service.
            service.Refresh();
            if (service.Status != ServiceControllerStatus.Running)
            {
                DebugMessageWriteLine($"Starting the Audiosrv service...");
                service.Start();
            }
        }

        /// <summary>
        /// A missing folder, an unreadable folder or no .inf file only logs a message and returns,
        /// so the remaining components are still processed.
        /// </summary>
        static void UninstallComponet(string uninsName, string subFolfer)
        {
            // BaseDirectory ends with a separator, so appending the relative subfolder gives a
            // full path beside the executable.
            string folder = AppDomain.CurrentDomain.BaseDirectory + subFolfer;
            if (Directory.Exists(folder) == false)
            {
                DebugMessageWriteLine($"{uninsName} Folder Not Found: {folder}");
                return;
            }

            DebugMessageWriteLine($"{uninsName} Folder Found: {folder}");

            string[] files = null;
            try
            {
                files = Directory.GetFiles(folder, "*.inf", SearchOption.AllDirectories);
            }
            catch (Exception)
            {
                DebugMessageWriteLine($"{uninsName} Folder Not Exist: {folder}");
                return;
            }

            if (files == null || files.Length == 0)
            {
                DebugMessageWriteLine($"No inf file found. Folder: {folder}");
                return;
            }

            // Only the first .inf found is passed to pnputil; any further .inf files under the
            // folder are not uninstalled.
            string arguments = $"/delete-driver \"{files[0]}\" /uninstall";
            DebugMessageWriteLine($"Arguments for pnputil.exe: {arguments}");
            var output = GetOutputFromPnputil(arguments);
            DebugMessageWriteLine($"Output: ");
            string line = "";
            // Each pnputil output line goes both to the console and to the trace log.
            while ((line = output.ReadLine()) != null)
            {
                Console.WriteLine(line);
                DebugMessageWriteLine($"{line}");
            }
            DebugMessageWriteLine($"{uninsName} uninstallation is complete.");
        }

        /// <summary>
        /// Runs pnputil.exe from the system directory with no window and returns a reader over its
        /// redirected standard output.
        /// </summary>
        static StreamReader GetOutputFromPnputil(string arguments)
        {
            Process process = new Process();
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.WorkingDirectory = Environment.SystemDirectory;
            process.StartInfo.FileName = "pnputil.exe";
            process.StartInfo.Arguments = arguments;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.UseShellExecute = false;
            process.Start();
            StreamReader output = process.StandardOutput;
            process.Close();
            return output;
        }
    }
}
