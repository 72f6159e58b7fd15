using System;
using System.IO;

namespace CrystalInstallUtil
{
    /// <summary>
    /// Provides Logger about install information.
    /// </summary>
    internal static class AppLog
    {
        private static string _workingFolder;

        /// <summary>
        /// Gets or sets the value of working folder.
        /// </summary>
        /// <value>The value of working folder.</value>
        public static string WorkingFolder
        {
            get { return _workingFolder; }
            set { _workingFolder = value; }
        }

        /// <summary>
        /// Writes the info.
        /// </summary>
        /// <param name="message">The message.</param>
        internal static void WriteInfo(string message)
        {
            // WorkingFolder must be set first, as Path.Combine throws on null. Each call appends
            // and closes the file, so earlier entries survive and every message is written out
            // before returning.
            using (StreamWriter sw = new StreamWriter(Path.Combine(WorkingFolder, "CrystalInstall.log"), true))
            {
                sw.WriteLine(message);
            }
        }

        /// <summary>
        /// Writes the error.
        /// </summary>
        /// <param name="ex">The ex.</param>
        internal static void WriteError(Exception ex)
        {
            using (StreamWriter sw=new StreamWriter(Path.Combine(WorkingFolder,"CrystalInstall.log"),true))
            {
                    sw.WriteLine(ex.Message);
                    // An exception never thrown has a null StackTrace, which writes an empty line.
                    sw.WriteLine(ex.StackTrace);
            }
        }
    }
}
