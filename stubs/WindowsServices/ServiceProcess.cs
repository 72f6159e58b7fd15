// Stand-in for Windows' service manager and the .NET Framework's System.ServiceProcess
// (ServiceController, ServiceInstaller), which Mono on Linux leaves unimplemented.
// Its table of services is kept in files, one <service name>.service file with the exe path per
// installed service and a <service name>.pid file while it runs, in the folder named by the
// environment variable SERVICES_FOLDER, else in "services" under the temp folder.
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending,
        StopPending,
        Running
    }

    /// <summary>
    /// Starts, stops and reads the status of one service of the table.
    /// </summary>
    public class ServiceController : Component
    {
        private readonly string _serviceName;

        public ServiceController(string name)
        {
            _serviceName = name;
        }

        /// <summary>
        /// This stub only ever reports Running or Stopped; the Windows service manager can also
        /// report StartPending and StopPending.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                InstalledExePath();
                return RunningProcessId() != 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }

        public void Start()
        {
            using (Process process = Process.Start(new ProcessStartInfo(InstalledExePath()) { UseShellExecute = false }))
            {
                File.WriteAllText(TablePath(_serviceName, ".pid"), process.Id.ToString());
            }
        }

        /// <summary>
        /// In this stub, Stop kills the process and waits until it is gone; the .NET
        /// ServiceController sends a stop request and returns without waiting.
        /// </summary>
        public void Stop()
        {
            InstalledExePath();
            int processId = RunningProcessId();
            if (processId != 0)
            {
                using (Process process = Process.GetProcessById(processId))
                {
                    process.Kill();
                }
                // Mono does not wait for a process that it did not start: wait until it is gone.
                while (IsAlive(processId))
                {
                    Thread.Sleep(50);
                }
            }
            File.Delete(TablePath(_serviceName, ".pid"));
        }

        public void Close()
        {
        }

        internal static string TablePath(string serviceName, string extension)
        {
            string folder = Environment.GetEnvironmentVariable("SERVICES_FOLDER") ?? Path.Combine(Path.GetTempPath(), "services");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, serviceName + extension);
        }

        private string InstalledExePath()
        {
            string entry = TablePath(_serviceName, ".service");
            if (!File.Exists(entry))
            {
                throw new InvalidOperationException("Service " + _serviceName + " was not found on computer '.'.", new Win32Exception(1060));
            }
            return File.ReadAllText(entry);
        }

        private int RunningProcessId()
        {
            string pidFile = TablePath(_serviceName, ".pid");
            if (!File.Exists(pidFile))
            {
                return 0;
            }
            int processId = int.Parse(File.ReadAllText(pidFile));
            return IsAlive(processId) ? processId : 0;
        }

        private static bool IsAlive(int processId)
        {
            try
            {
                using (Process process = Process.GetProcessById(processId))
                {
                    return !process.HasExited;
                }
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Adds its service to the table on install and removes it on uninstall.
    /// </summary>
    public class ServiceInstaller : Installer
    {
        public string ServiceName { get; set; }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            File.WriteAllText(ServiceController.TablePath(ServiceName, ".service"), Context.Parameters["assemblypath"]);
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            File.Delete(ServiceController.TablePath(ServiceName, ".service"));
            File.Delete(ServiceController.TablePath(ServiceName, ".pid"));
        }
    }
}
