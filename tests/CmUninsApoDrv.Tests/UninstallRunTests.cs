using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace CmUninsApoDrv.Tests
{
    /// <summary>
    /// Starts the built program as the README does, with the driver folders beside a copy of the
    /// exe, the stand-ins of stubs/ first on PATH and the services and registry in temp folders.
    /// </summary>
    public class UninstallRunTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so no two tests share a root.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public UninstallRunTests()
        {
            Directory.CreateDirectory(Services);
            Directory.CreateDirectory(DriverStore);
        }

        public void Dispose()
        {
            // The recursive delete removes everything a test made, including app and registry,
            // which are created later.
            Directory.Delete(root, true);
        }

        string App => Path.Combine(root, "app");
        string Services => Path.Combine(root, "services");
        string AudiosrvFile => Path.Combine(Services, "Audiosrv");
        string DriverStore => Path.Combine(root, "driverstore");

        /// <summary>
        /// Without an inf the folder stays empty; the second test uses this for APO/02_APO to get
        /// "No inf file found.".
        /// </summary>
        void Folder(string sub, string inf = null)
        {
            string folder = Path.Combine(App, sub);
            Directory.CreateDirectory(folder);
            if (inf != null)
            {
                File.WriteAllText(Path.Combine(folder, inf), "");
            }
        }

        /// <summary>
        /// Each store entry is a file named by its published name whose content is the inf it came
        /// from, e.g. oem5.inf holds "APO.inf".
        /// </summary>
        void Installed(string publishedName, string inf)
        {
            File.WriteAllText(Path.Combine(DriverStore, publishedName), inf);
        }

        void BuildNumber(string build)
        {
            // The folder path mirrors the HKLM key, and values.xml holds its values.
            string values = Path.Combine(root, "registry", "LocalMachine", "software", "microsoft", "windows nt", "currentversion");
            Directory.CreateDirectory(values);
            File.WriteAllText(Path.Combine(values, "values.xml"),
                $"<values><value name=\"CurrentBuildNumber\" type=\"string\">{build}</value></values>");
        }

        string Run()
        {
            Directory.CreateDirectory(App);
            string exe = Path.Combine(App, "CmUninsApoDrv.exe");
            File.Copy(typeof(Helper.Tools).Assembly.Location, exe);

            string repo = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output folder to the repository holding stubs; trimming the
            // trailing '/' makes each GetDirectoryName step up one level, not just drop the slash.
            while (!File.Exists(Path.Combine(repo, "stubs", "pnputil.exe")))
            {
                repo = Path.GetDirectoryName(repo.TrimEnd('/'));
            }

            var start = new ProcessStartInfo("mono", $"\"{exe}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // ':' is the Unix PATH separator; putting stubs first makes its pnputil.exe shadow any
            // other on PATH.
            start.EnvironmentVariables["PATH"] = Path.Combine(repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            // Makes Mono resolve paths case-insensitively and accept backslashes.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Sends Trace output to stdout so it lands in the captured text.
            start.EnvironmentVariables["MONO_TRACE_LISTENER"] = "Console.Out";
            start.EnvironmentVariables["SERVICES_DIR"] = Services;
            start.EnvironmentVariables["DRIVER_STORE"] = DriverStore;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
            using (var process = Process.Start(start))
            {
                // Reading to the end before waiting keeps a full pipe from blocking the child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        [Fact]
        public void UninstallsEachPackageWhileAudiosrvIsStopped()
        {
            // With this build the test expects the WIN11 package (oem9) deleted and the WIN10 one
            // (oem8) kept.
            BuildNumber("22631");
            Folder(@"APO/02_APO/x64", "apo.inf");
            Folder(@"APO/01_EXTENSION", "extension.inf");
            Folder(@"Driver/WIN11", "win11.inf");
            Folder(@"Driver/WIN10", "win10.inf");
            // other.inf matches no folder, so oem3.inf must survive.
            Installed("oem3.inf", "other.inf");
            // Recorded as APO.inf while the folder holds apo.inf, yet oem5.inf is expected to be
            // deleted.
            Installed("oem5.inf", "APO.inf");
            Installed("oem7.inf", "extension.inf");
            Installed("oem8.inf", "win10.inf");
            Installed("oem9.inf", "win11.inf");

            string output = Run();

            Assert.Contains("Stopping the Audiosrv service...", output);
            Assert.Contains("\nDeleting driver package: oem5.inf", output);
            Assert.Contains("\nDeleting driver package: oem7.inf", output);
            Assert.Contains("\nDeleting driver package: oem9.inf", output);
            Assert.Equal(new[] { "oem3.inf", "oem8.inf" }, Directory.GetFiles(DriverStore).Select(Path.GetFileName).OrderBy(f => f));
            Assert.Contains("APO uninstallation is complete.", output);
            Assert.Contains("Extension uninstallation is complete.", output);
            Assert.Contains("Driver uninstallation is complete.", output);
            Assert.Contains("Starting the Audiosrv service...", output);
            Assert.Equal("Running", File.ReadAllText(AudiosrvFile).Trim());
        }

        [Fact]
        public void MissingPiecesAreLoggedAndTheRunGoesOn()
        {
            // Audiosrv starts out Stopped, so no stop message is expected, but it must still end
            // Running.
            File.WriteAllText(AudiosrvFile, "Stopped\n");
            Folder(@"APO/02_APO");
            Folder(@"Driver/WIN11", "win11.inf");
            Folder(@"Driver/WIN10", "win10.inf");
            Installed("oem8.inf", "win10.inf");

            string output = Run();

            Assert.DoesNotContain("Stopping the Audiosrv service...", output);
            Assert.Contains("No inf file found.", output);
            Assert.Contains("Extension Folder Not Found", output);
            Assert.Contains("\nDeleting driver package: oem8.inf", output);
            // With no build number registered, only the WIN10 package is expected to be handled.
            Assert.DoesNotContain("win11.inf", output);
            Assert.Contains("Starting the Audiosrv service...", output);
            Assert.Equal("Running", File.ReadAllText(AudiosrvFile).Trim());
        }
    }
}
