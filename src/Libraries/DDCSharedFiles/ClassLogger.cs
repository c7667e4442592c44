using System;
using System.IO;
using System.Reflection;

namespace DDCSharedFiles
{
    public class LoggerEventArgs : EventArgs
    {
        public string Details { get; set; }
    }

    /// <summary>Trace output of the EWS calls; nothing in the back end assigns one.</summary>
    public class ClassTraceListener
    {
    }

    /// <summary>Appends lines to a log file beside the program and reports each line through LogAdded.</summary>
    public class ClassLogger
    {
        public delegate void LoggerEventHandler(object sender, LoggerEventArgs a);

        public event LoggerEventHandler LogAdded;

        private readonly string m_strLogFile;
        private readonly object m_objLock = new object();

        public ClassLogger(string strLogFile)
        {
            m_strLogFile = strLogFile;
        }

        public void Log(string strDetails)
        {
            Log(strDetails, "", true);
        }

        /// <summary>Writes to strLogFile, or to the logger's own file when it is empty; bDisplay raises LogAdded.</summary>
        public void Log(string strDetails, string strLogFile, bool bDisplay)
        {
            string strFile = string.IsNullOrEmpty(strLogFile) ? m_strLogFile : strLogFile;
            string strPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), strFile);
            try
            {
                lock (m_objLock)
                {
                    File.AppendAllText(strPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + strDetails + Environment.NewLine);
                }
            }
            catch (IOException)
            {
            }
            if (bDisplay && LogAdded != null)
            {
                LogAdded(this, new LoggerEventArgs { Details = strDetails });
            }
        }
    }
}
