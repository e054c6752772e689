/*
 * Stops the Windows audio service, removes up to three driver packages with pnputil, and starts
 * the service again. Main stops Audiosrv first, then calls UninstallComponent for the APO folder,
 * the extension folder and a driver folder chosen by the Windows build number. Each
 * UninstallComponent takes the first .inf under a folder beside the executable. GetPublishedName
 * maps that file name to its oem#.inf name through pnputil /enum-drivers, and the package is then
 * deleted with /delete-driver. Progress goes to Trace, and the deletion output is also echoed to
 * the console.
 */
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
            // Refresh is needed inside the loop because Status keeps the value from the last
            // query. The loop polls once a second with no time limit until the status reads
            // Stopped.
            var service = new ServiceController("Audiosrv");
            if (service.Status != ServiceControllerStatus.Stopped)
            {
                DebugMessageWriteLine("Stopping the Audiosrv service...");
                service.Stop();
                while (service.Status != ServiceControllerStatus.Stopped)
                {
                    Thread.Sleep(1000);
                    service.Refresh();
                }
            }

            // APO
            UninstallComponent("APO", @"APO\02_APO");

            // Extension
            UninstallComponent("Extension",@"APO\01_EXTENSION");

            // For example, build 22631 picks Driver\WIN11 and build 19045 picks Driver\WIN10.
            if(Helper.Tools.IsWin11OrAbove())
            {
                // Win11
                UninstallComponent("Driver", @"Driver\WIN11");
            }
            else
            {
                // Win10
                UninstallComponent("Driver", @"Driver\WIN10");
            }

            // The status is queried again here, and the service is started only if it is not
            // already Running.
            service.Refresh();
            if (service.Status != ServiceControllerStatus.Running)
            {
                DebugMessageWriteLine("Starting the Audiosrv service...");
                service.Start();
            }
        }

        /// <summary>
        /// A missing folder, an unreadable folder, no .inf file or no installed package of it only
        /// logs a message and returns, so the remaining components are still processed.
        /// </summary>
        static void UninstallComponent(string uninsName, string subFolder)
        {
            // BaseDirectory normally ends with a path separator, so plain concatenation gives a
            // path such as ...\APO\02_APO.
            string folder = AppDomain.CurrentDomain.BaseDirectory + subFolder;
            if (Directory.Exists(folder) == false)
            {
                DebugMessageWriteLine($"{uninsName} Folder Not Found: {folder}");
                return;
            }

            DebugMessageWriteLine($"{uninsName} Folder Found: {folder}");

            string[] files = null;
            try
            {
                // The search also looks in subfolders, and the order of the returned files depends
                // on the file system.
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

            // pnputil deletes a package by its published name (oem#.inf) in the driver store, so
            // only the package installed from the first .inf found is uninstalled; any further .inf
            // files under the folder are not.
            string publishedName = GetPublishedName(files[0]);
            if (publishedName == null)
            {
                DebugMessageWriteLine($"{uninsName} Driver Package Not Installed: {files[0]}");
                return;
            }
            // The /uninstall flag also removes the package from any devices that use it before it
            // is deleted.
            string arguments = $"/delete-driver \"{publishedName}\" /uninstall";
            DebugMessageWriteLine($"Arguments for pnputil.exe: {arguments}");
            var output = GetOutputFromPnputil(arguments);
            DebugMessageWriteLine("Output: ");
            string line = "";
            // This reads until pnputil closes its output, so it waits for the deletion to finish
            // writing.
            while ((line = output.ReadLine()) != null)
            {
                Console.WriteLine(line);
                DebugMessageWriteLine(line);
            }
            output.Close();
            DebugMessageWriteLine($"{uninsName} uninstallation is complete.");
        }

        /// <summary>
        /// Returns the published name that pnputil lists for the first driver package whose
        /// original name is that of the given .inf, or null when none is installed.
        /// </summary>
        static string GetPublishedName(string inf)
        {
            var output = GetOutputFromPnputil("/enum-drivers");
            string line = "";
            string publishedName = null;
            string found = null;
            while ((line = output.ReadLine()) != null)
            {
                // Value is the trimmed text after the first colon. For example, "Published Name:
                // oem12.inf" gives "oem12.inf". A line with no colon keeps the whole line, because
                // IndexOf returns -1.
                string value = line.Substring(line.IndexOf(':') + 1).Trim();
                if (line.StartsWith("Published Name:"))
                {
                    // The last Published Name seen is remembered so that the Original Name line
                    // later in the same package block can be paired with it.
                    publishedName = value;
                }
                else if (line.StartsWith("Original Name:") && found == null
                    && string.Equals(value, Path.GetFileName(inf), StringComparison.OrdinalIgnoreCase))
                {
                    // The found == null check keeps the first match. Only the file name is
                    // compared, ignoring case.
                    found = publishedName;
                }
            }
            output.Close();
            return found;
        }

        /// <summary>
        /// Starts pnputil with no window, its working directory set to the system directory, and
        /// standard output redirected. Redirection requires UseShellExecute false. The caller reads
        /// the returned stream to its end and then closes it.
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
