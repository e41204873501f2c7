using System;
using System.IO;
using System.Windows.Forms;

namespace ChatClient
{
    public enum eloglevel
    {
        error
    }

    /// <summary>
    /// The log file beside the program that Frm_Chat's error messages point the user to.
    /// </summary>
    public static class Log
    {
        private static readonly object fileLock = new object();

        public static string FileName
        {
            get { return Path.Combine(Application.StartupPath, "ChatClient.log"); }
        }

        public static void LogThis(string message, eloglevel level)
        {
            lock (fileLock)
            {
                File.AppendAllText(FileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + message + Environment.NewLine);
            }
        }
    }
}
