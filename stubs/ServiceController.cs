// Stand-in for Windows' service control manager, which Mono on Linux does not implement.
// Each service's status lives in a file named after the service, in the folder that the
// environment variable SERVICES_DIR names (the temp folder when it is unset); a service with
// no file is Running.
using System.IO;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped,
        Running
    }

    public class ServiceController
    {
        readonly string statusFile;

        public ServiceController(string name)
        {
            statusFile = Path.Combine(Environment.GetEnvironmentVariable("SERVICES_DIR") ?? Path.GetTempPath(), name);
            Refresh();
        }

        // Read when the controller is made and on Refresh only, as the real one caches it.
        public ServiceControllerStatus Status { get; private set; }

        public void Refresh()
        {
            Status = File.Exists(statusFile)
                ? (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(statusFile).Trim())
                : ServiceControllerStatus.Running;
        }

        public void Stop()
        {
            File.WriteAllText(statusFile, ServiceControllerStatus.Stopped.ToString());
        }

        public void Start()
        {
            File.WriteAllText(statusFile, ServiceControllerStatus.Running.ToString());
        }
    }
}
