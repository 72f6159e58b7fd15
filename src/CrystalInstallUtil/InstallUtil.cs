using System;
using System.IO;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.ServiceProcess;
using System.ComponentModel;

namespace CrystalInstallUtil
{
    /// <summary>
    /// The main logic to install crystall service
    /// </summary>
    public static class InstallUtil
    {
        //Set the wait time to smaller number just like 2000 if you want to test it quickly.
        private static readonly int _WaitForServiceAutoStop = (int)TimeSpan.FromSeconds(15).TotalMilliseconds;  

        /// <summary>
        /// Installs the service.
        /// </summary>
        /// <param name="workingFolder">The working folder.</param>
        /// <param name="exeFileName">Name of the exe file.</param>
        /// <param name="projectName">Name of the project.</param>
        public static void InstallService(string workingFolder, string exeFileName, string projectName)
        {
            // Set before the first AppLog write, since InstallService can be called directly and
            // not only through Main.
            AppLog.WorkingFolder = workingFolder;
            AppLog.WriteInfo("InstallService");
            string exePath = Path.Combine(workingFolder, exeFileName);

            try
            {
                // An installed service of the same name is stopped and uninstalled before the
                // install; a failure there is only logged, so the install is still attempted.
                if (ServiceExists(exeFileName, projectName))
                {
                    //stop service first if it already running. 
                    //This will happen when user install a new version but not uninstall the previous one first.
                    StopService(workingFolder, exeFileName, projectName, true);
                }
            }
            catch (Exception ex)
            {
                AppLog.WriteError(ex);
            }



            // Unlike the steps above, errors from Install and Commit are not caught and reach the
            // caller; in Main they give exit code -3.
            AssemblyInstaller installer = new AssemblyInstaller(exePath, new string[] { "projectname=" + projectName });
            installer.UseNewContext = true;

            IDictionary savedState = new Hashtable();
            installer.Install(savedState);

            // Commit gets the same dictionary that Install filled.
            installer.Commit(savedState);

            // StartService logs a failed start instead of throwing, so an install whose service
            // does not start still returns normally.
            StartService(exeFileName, projectName);

        }

        /// <summary>
        /// Stops the service.
        /// </summary>
        /// <param name="workingFolder">The working folder.</param>
        /// <param name="exeFileName">Name of the exe file.</param>
        /// <param name="projectName">Name of the project.</param>
        public static void StopService(string workingFolder, string exeFileName, string projectName)
        {
            AppLog.WorkingFolder = workingFolder;
            // Always passes uninstall as true, so stopping also removes the service.
            StopService(workingFolder, exeFileName, projectName, true);
        }

        /// <summary>
        /// Determines whether [is same file path] [the specified file path1].
        /// </summary>
        /// <param name="filePath1">The file path1.</param>
        /// <param name="filePath2">The file path2.</param>
        /// <returns>true if they are the same</returns>
        private static bool IsSameFilePath(string filePath1, string filePath2)
        {
            // Also true when both are null.
            if (filePath1 == filePath2)
                return true;
            if (string.IsNullOrEmpty(filePath1) || string.IsNullOrEmpty(filePath2))
                return false;

            // FileInfo resolves a relative path against the current directory, so "app\x.exe" and
            // its absolute form compare equal.
            FileInfo fileInfo1 = new FileInfo(filePath1);
            FileInfo fileInfo2 = new FileInfo(filePath2);

            // A path that exists never matches one that does not.
            if (fileInfo1.Exists != fileInfo2.Exists)
                return false;

            return string.Equals(fileInfo1.FullName, fileInfo2.FullName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gets the proces by file path.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <returns>the process</returns>
        private static Process GetProcesByFilePath(string filePath)
        {
            // Only the first process whose main module matches is returned; other running copies
            // of the same exe are left alone.
            Process[] allProcesses = Process.GetProcesses();
            foreach (Process eachProcess in allProcesses)
            {
                try
                {
                    if (IsSameFilePath(filePath, eachProcess.MainModule.FileName))
                        return eachProcess;
                }
                catch
                {
                    //MainModule of system process will throw exception,
                    //just ignore it.
                }
            }
            return null;
        }

        /// <summary>
        /// Stops the service.
        /// </summary>
        /// <param name="workingFolder">The working folder.</param>
        /// <param name="exeFileName">Name of the exe file.</param>
        /// <param name="projectName">Name of the project.</param>
        /// <param name="uninstall">if set to <c>true</c> [uninstall].</param>
        private static void StopService(string workingFolder, string exeFileName, string projectName, bool uninstall)
        {
            AppLog.WriteInfo("StopService");

            //The name of the service is {Excutable filename}-{Project name}. Notice that the serivce name doesn't have the file extension.
            string serviceName = Path.GetFileNameWithoutExtension(exeFileName) + "-" + projectName;

            try
            {
                // Failures here, such as a service that is not installed, are only logged, so a
                // leftover process of the exe is still looked for below.
                using (ServiceController controller = new ServiceController(serviceName))
                {
                    //Stop the service first, so that the service will stop it's children process.
                    if (controller.Status != ServiceControllerStatus.Stopped &&
                        controller.Status != ServiceControllerStatus.StopPending)
                    {
                        // Stop is only requested when the service is neither stopped nor already
                        // stopping.
                        controller.Stop();
                    }
                    controller.Close();
                }
            }
            catch (Exception ex)
            {
                AppLog.WriteError(ex);
            }

            //Kill the service.exe process if it is still there
            string servicePath = Path.Combine(workingFolder, exeFileName);

            Process process = null;

            try
            {
                process = GetProcesByFilePath(servicePath);
                if (process != null)
                {
                    try
                    {
                        // The process gets _WaitForServiceAutoStop, 15000 ms, to exit on its own
                        // before it is killed.
                        if (!process.WaitForExit(_WaitForServiceAutoStop))
                        {
                            //the service don't quit automatically.
                            process.Kill();
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLog.WriteError(ex);
                    }
                }
            }
            finally
            {
                if (process != null)
                {
                    process.Close();
                    process.Dispose();
                }
            }

            // Uninstall failures are logged, not thrown, so StopService returns normally even if
            // the service remains.
            if (uninstall)
            {
                try
                {
                    UninstallService(workingFolder, exeFileName, projectName);
                }
                catch (Exception ex)
                {
                    AppLog.WriteError(ex);
                }                
            }
        }

        /// <summary>
        /// Uninstalls the service.
        /// </summary>
        /// <param name="workingFolder">The working folder.</param>
        /// <param name="exeFileName">Name of the exe file.</param>
        /// <param name="projectName">Name of the project.</param>
        /// <returns>true :uninstall success</returns>
        private static bool UninstallService(string workingFolder, string exeFileName, string projectName)
        {
            AppLog.WriteInfo("UninstallService");

            // A service that is not installed counts as uninstalled.
            if (!InstallUtil.ServiceExists(exeFileName, projectName))
            {
                AppLog.WriteInfo("Server doesn't exist");
                return true;
            }

            // uninstall is false here so that StopService does not call back into
            // UninstallService.
            InstallUtil.StopService(workingFolder, exeFileName, projectName, false);

            // The fallbacks run in turn only while the service still exists: AssemblyInstaller,
            // then AssemblyInstaller again after deleting .InstallState files, then the
            // InstallUtil tool.
            if (UninstallServiceUsingAssemblyInstaller(workingFolder, exeFileName, projectName))
            {
                if (!InstallUtil.ServiceExists(exeFileName, projectName))
                {
                    return true;
                }
            }

            //Some time the InstallSate file will cause UninstallServiceUsingAssemblyInstaller to fail, 
            //and the Service remains, so delete install state files
            if (DeleteInstallStateFiles(workingFolder))
            {
                // Its result is ignored; the existence check below decides what is returned.
                UninstallServiceUsingAssemblyInstaller(workingFolder, exeFileName, projectName);
            }


            //if the service still exist, try InstallUtil command to uninstall it.
            if (InstallUtil.ServiceExists(exeFileName, projectName))
            {
                return UninstallServiceUsingInstallUtil(workingFolder, exeFileName, projectName);
            }

            return (!InstallUtil.ServiceExists(exeFileName, projectName));

        }

        /// <summary>
        /// Uninstalls the service using install util.
        /// </summary>
        /// <param name="workingFolder">The working folder.</param>
        /// <param name="exeFileName">Name of the exe file.</param>
        /// <param name="projectName">Name of the project.</param>
        /// <returns>true: uninstall success</returns>
        private static bool UninstallServiceUsingInstallUtil(string workingFolder, string exeFileName, string projectName)
        {
            try
            {
                AppLog.WriteInfo("UninstallServiceUsingInstallUtil");

                //usually we should exist InstallUtil Under the system root folder.
                string servicePath = Path.Combine(workingFolder, exeFileName);
                string systemRoot = Environment.SystemDirectory;
                // The tool path is fixed to the v2.0.50727 Framework folder beside the system
                // directory; when the tool is absent, this fallback reports failure.
                string fileName = Path.Combine(systemRoot, "..\\Microsoft.NET\\Framework\\v2.0.50727\\InstallUtil.exe");
                if (!File.Exists(fileName))
                {
                    return false;
                }

                using (Process process = new Process())
                {
                    process.StartInfo = new ProcessStartInfo(fileName);
                    process.StartInfo.CreateNoWindow = true;
                    // Quotes in the project name are escaped with a backslash, so a project named
                    // a"b is passed as -projectname="a\"b".
                    process.StartInfo.Arguments = " -u \"" + servicePath + "\" -projectname=\"" + projectName.Replace("\"", "\\\"") + "\"";
                    process.StartInfo.UseShellExecute = false;
                    process.Start();
                    // There is no timeout, so this waits as long as the tool runs. The exit code
                    // is not read; success is judged only by whether the service still exists.
                    process.WaitForExit();


                }
                return !InstallUtil.ServiceExists(exeFileName, projectName);
            }
            catch (Exception ex)
            {
                Exception innerException = ex;

                //get the inner most exception
                while (innerException.InnerException != null)
                {
                    innerException = innerException.InnerException;
                }

                AppLog.WriteError(innerException);
                return false;
            }
        }

        /// <summary>
        /// Uninstalls the service using assembly installer.
        /// </summary>
        /// <param name="workingFolder">The working folder.</param>
        /// <param name="exeFileName">Name of the exe file.</param>
        /// <param name="projectName">Name of the project.</param>
        /// <returns>true: uninstall success</returns>
        private static bool UninstallServiceUsingAssemblyInstaller(string workingFolder, string exeFileName, string projectName)
        {
            try
            {
                AppLog.WriteInfo("UninstallServiceUsingAssemblyInstaller");

                // The key is spelled projectName here and projectname in InstallService;
                // InstallContext parameters are a StringDictionary, whose keys are
                // case-insensitive.
                using (AssemblyInstaller installer = new AssemblyInstaller(exeFileName, new string[] { "projectName=" + projectName }))
                {
                    // Replaces the bare file name given to the constructor with the full path in
                    // the working folder.
                    installer.Path = Path.Combine(workingFolder, exeFileName);
                    installer.UseNewContext = true;
                    IDictionary savedState = new Hashtable();
                    installer.Uninstall(savedState);

                    installer.Commit(savedState);

                }

                return !InstallUtil.ServiceExists(exeFileName, projectName);

            }
            catch (Exception)
            {
                // Any failure gives false, so the caller moves on to its fallbacks.
                return false;
            }
        }


        /// <summary>
        /// Delete the .installstate files inside the app working folder.
        /// </summary>
        /// <param name="workingFolder">The working folder.</param>
        /// <returns>true if at least one file was deleted</returns>
        private static bool DeleteInstallStateFiles(string workingFolder)
        {
            bool deleted = false;

            // Directory.GetFiles throws when the folder is missing; this method does not catch
            // that.
            string[] files = Directory.GetFiles(workingFolder);
            foreach (string eachFile in files)
            {
                // Matches the extension in any case, e.g. SampleService.InstallState.
                if (eachFile.ToLowerInvariant().EndsWith(".installstate"))
                {
                    try
                    {
                        // A file that cannot be deleted is skipped and does not count.
                        File.Delete(eachFile);
                        deleted = true;
                    }
                    catch
                    {
                    }
                }

            }
            return deleted;
        }


        /// <summary>
        /// Determines whether the specified service exists.
        /// </summary>
        /// <param name="exeFileName">Name of the exe file.</param>
        /// <param name="projectName">Name of the project.</param>
        /// <returns>true: The service exists</returns>
        private static bool ServiceExists(string exeFileName, string projectName)
        {
            //The name of the service is {Excutable filename}-{Project name}. Notice that the serivce name doesn't have the file extension.
            string serviceName = Path.GetFileNameWithoutExtension(exeFileName) + "-" + projectName;

            try
            {
                using (ServiceController tempController = new ServiceController(serviceName))
                {
                    // Any status that can be read means the service exists, whatever the status
                    // is.
                    if (tempController.Status == ServiceControllerStatus.Running)
                    {
                        return true;
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                // A missing service gives an exception wrapping a Win32Exception. Only that case
                // counts as not existing; every other failure falls through to true.
                if(ex.InnerException is Win32Exception)
                {
                    return false;
                }
            }

            //Note: When the service is first installed, it will not have the permotion to read the service's status, 
            //In this case, those exception will be throwed.
            return true;
        }

        /// <summary>
        /// Starts the service.
        /// </summary>
        /// <param name="exeFileName">Name of the exe file.</param>
        /// <param name="projectName">Name of the project.</param>
        private static void StartService(string exeFileName, string projectName)
        {
            //The name of the service is {Excutable filename}-{Project name}. Notice that the serivce name doesn't have the file extension.
            string serviceName = Path.GetFileNameWithoutExtension(exeFileName) + "-" + projectName;

            try
            {
                ServiceController controller = new ServiceController(serviceName);
                // Start does not wait for the service to reach Running.
                controller.Start();
            }
            catch (Exception ex)
            {
                // Failures are logged with the names the service name was built from, and are not
                // thrown.
                AppLog.WriteInfo(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Exe file name is: {0}, Project name is: {1}", exeFileName, projectName));
                AppLog.WriteError(ex);
            }

        }
    }
}
