/*
 * Runs the built CrystalInstallUtil.exe against the sample service and checks what it leaves in
 * the file-based service table and the working folder. Each test gets a fresh temp root: app holds
 * a copy of SampleService.exe, and services is the table that SERVICES_FOLDER names. Run returns
 * the child's exit code, and AssertRemoved checks that a service is gone. Dispose stops any
 * leftover service and deletes the root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Xunit;

namespace CrystalInstallUtil.Tests
{
    /// <summary>
    /// Runs CrystalInstallUtil on the sample service, each test with its own working folder and service table.
    /// </summary>
    public class InstallUtilTests : IDisposable
    {
        private const string Project = "Demo";
        /// <summary>
        /// The sample installer joins the exe name without extension, a dash and the projectname
        /// parameter, so SampleService.exe with Demo gives this.
        /// </summary>
        private const string ServiceName = "SampleService-Demo";
        private static readonly string BuildFolder = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own root.
        /// </summary>
        private readonly string _rootFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string _workingFolder;
        private readonly string _servicesFolder;

        public InstallUtilTests()
        {
            _workingFolder = Path.Combine(_rootFolder, "app");
            _servicesFolder = Path.Combine(_rootFolder, "services");
            Directory.CreateDirectory(_workingFolder);
            File.Copy(Path.Combine(BuildFolder, "SampleService.exe"), Path.Combine(_workingFolder, "SampleService.exe"));
            // The variable is process-wide and inherited by the children Run starts, so
            // CrystalInstallUtil and this class's ServiceController share one table.
            Environment.SetEnvironmentVariable("SERVICES_FOLDER", _servicesFolder);
        }

        public void Dispose()
        {
            // Stop throws InvalidOperationException when the service is not in the table, as after
            // a Stop test; swallowing it lets the folder still be deleted.
            try
            {
                new ServiceController(ServiceName).Stop();
            }
            catch (InvalidOperationException)
            {
            }
            Directory.Delete(_rootFolder, true);
        }

        [Fact]
        public void BadArgumentsAndFailuresGiveTheirExitCodes()
        {
            // Exit codes come back as one byte, so -2 arrives as 254 and the sbyte cast restores
            // -2; too few arguments give -2, a missing exe -3.
            Assert.Equal(-2, (sbyte)Run("Start", _workingFolder));
            Assert.Equal(-3, (sbyte)Run("Start", _workingFolder, "Missing.exe", Project));
            Assert.Contains("CrystalInstallUtil.Program.Main", File.ReadAllText(Path.Combine(_workingFolder, "CrystalInstall.log")));
        }

        [Fact]
        public void StartInstallsAndStartsTheService()
        {
            Assert.Equal(0, Run("Start", _workingFolder, "SampleService.exe", Project));
            Assert.Equal(ServiceControllerStatus.Running, new ServiceController(ServiceName).Status);
        }

        [Fact]
        public void StartWhileInstalledReinstallsTheService()
        {
            Run("Start", _workingFolder, "SampleService.exe", Project);
            int firstProcessId = ServiceProcessId();

            Assert.Equal(0, Run("Start", _workingFolder, "SampleService.exe", Project));
            // The reinstall must end the first process and record a new, live one.
            Assert.False(IsRunning(firstProcessId));
            Assert.True(IsRunning(ServiceProcessId()));
        }

        [Fact]
        public void StopStopsAndUninstallsTheService()
        {
            Run("Start", _workingFolder, "SampleService.exe", Project);
            int processId = ServiceProcessId();

            Assert.Equal(0, Run("Stop", _workingFolder, "SampleService.exe", Project));
            AssertRemoved(processId);

            //A lingering process of the exe is ended when the working folder is given in another form (here relative).
            File.Copy("/bin/sleep", Path.Combine(_workingFolder, "Lingering"));
            using (Process lingering = Process.Start(Path.Combine(_workingFolder, "Lingering"), "60"))
            {
                // Lingering was never installed, yet Stop must still exit with 0 and end the
                // process within five seconds.
                Assert.Equal(0, Run("Stop", "app", "Lingering", Project));
                Assert.True(lingering.WaitForExit(5000));
            }
        }

        [Fact]
        public void StopWithAnUnreadableInstallStateStillUninstalls()
        {
            Run("Start", _workingFolder, "SampleService.exe", Project);
            int processId = ServiceProcessId();
            // AssemblyInstaller.Uninstall deserializes this file; Stop must still succeed and
            // leave no state file behind.
            File.WriteAllText(Path.Combine(_workingFolder, "SampleService.InstallState"), "unreadable");

            Assert.Equal(0, Run("Stop", _workingFolder, "SampleService.exe", Project));
            AssertRemoved(processId);
        }

        [Fact]
        public void PublicCallsInstallAndStopTheServiceWithoutMain()
        {
            // These run in this process; the folder is absolute, so the test's own current
            // directory does not matter.
            InstallUtil.InstallService(_workingFolder, "SampleService.exe", Project);
            Assert.Equal(ServiceControllerStatus.Running, new ServiceController(ServiceName).Status);
            Assert.Contains("InstallService", File.ReadAllText(Path.Combine(_workingFolder, "CrystalInstall.log")));

            int processId = ServiceProcessId();
            InstallUtil.StopService(_workingFolder, "SampleService.exe", Project);
            AssertRemoved(processId);
        }

        private int Run(params string[] args)
        {
            string arguments = string.Join(" ", args.Select(each => "\"" + each + "\""));
            // The child runs in the root folder, so the relative folder app used by the Stop test
            // resolves to the working folder.
            using (Process process = Process.Start(new ProcessStartInfo(Path.Combine(BuildFolder, "CrystalInstallUtil.exe"), arguments) { UseShellExecute = false, WorkingDirectory = _rootFolder }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private static bool IsRunning(int processId)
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

        private int ServiceProcessId()
        {
            return int.Parse(File.ReadAllText(Path.Combine(_servicesFolder, ServiceName + ".pid")));
        }

        private void AssertRemoved(int processId)
        {
            Assert.False(IsRunning(processId));
            // Status reads the .service entry first and throws when it is missing, which proves
            // the uninstall.
            Assert.Throws<InvalidOperationException>(() => new ServiceController(ServiceName).Status);
            // The install state file is kept beside the exe, so none may remain after uninstall.
            Assert.Empty(Directory.GetFiles(_workingFolder, "*.InstallState"));
        }
    }
}
