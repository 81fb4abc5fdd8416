using System;
using System.IO;

namespace CommonAPI
{
    /// <summary>
    /// Appends timestamped lines to Logs/&lt;jobId&gt;/&lt;module&gt;.log under the working directory.
    /// </summary>
    public class LogGenerator
    {
        /// <summary>
        /// Static, so all instances share one lock and this process writes one line at a time,
        /// whichever file it goes to.
        /// </summary>
        private static readonly object m_objLock = new object();
        private readonly string m_StrLogFile;

        public LogGenerator(string moduleName, string jobId)
        {
            m_StrLogFile = Path.Combine(Directory.GetCurrentDirectory(), "Logs", jobId ?? string.Empty, moduleName + ".log");
        }

        public void WriteLog(string message)
        {
            WriteLog(message, 0, string.Empty);
        }

        public void WriteLog(string message, string methodName)
        {
            WriteLog(message, 0, methodName);
        }

        public void WriteLog(string message, int lineNumber, string methodName)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{methodName}:{lineNumber}] {message}{Environment.NewLine}";
            lock (m_objLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(m_StrLogFile));
                File.AppendAllText(m_StrLogFile, line);
            }
        }
    }
}
