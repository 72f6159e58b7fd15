using System;

namespace CrystalInstallUtil
{
    /// <summary>
    /// The main class
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main function
        /// </summary>
        /// <param name="args">The param passed by msi install.</param>
        /// <returns>
        /// 0 mean success
        /// </returns>
        [STAThread]
        static int Main(string[] args)
        {
            // Exit codes: -1 for null args, -2 unless there are exactly four arguments, -3 when an
            // exception escapes, otherwise 0.
            if (args == null)
                return -1;
            if (args.Length != 4)
                return -2;

            try
            {
                string action = args[0];
                string workingFolder = args[1];
                string exeFileName = args[2];
                string projectName = args[3];

                AppLog.WorkingFolder = workingFolder;
                // Action names are matched case-sensitively; an unknown action does nothing and
                // still returns 0.
                if (action == "Start")
                {
                    //stop service first if it already running. 
                    //This will happen when user install a new version but not uninstall the previous one first.
                    InstallUtil.InstallService(workingFolder, exeFileName, projectName);
                }

                if (action == "Stop")
                {
                    InstallUtil.StopService(workingFolder, exeFileName, projectName);
                }

                return 0;
            }
            catch (Exception ex)
            {
                AppLog.WriteError(ex);
                return -3;
            }
        }
    }
}
