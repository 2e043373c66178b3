/*
 * Writes timestamped log lines for the whole process through one shared instance, which the
 * private constructor names after the running process. Initialize renames the log after an
 * application, LogToDebugFile switches on a second file, and each level method passes its level,
 * message and exception to Write. Write builds the line, then under one lock appends it to the
 * main file unless the level is DEBUG or VERBOSE, and to the debug file whenever one is set.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Melretro.Pointbackup.Shared
{
    /// <summary>
    /// Process-wide log. Errors, warnings and information go to "&lt;appName&gt;.log" beside the
    /// program; once LogToDebugFile is called every level, debug and verbose included, also goes to
    /// "&lt;appName&gt;.debug.log". Safe to call from any thread.
    /// </summary>
    public sealed class Logger
    {
        #region Static Variables

        /// <summary>
        /// Built once when the type is first used; the private constructor keeps it the only
        /// instance.
        /// </summary>
        private static readonly Logger _Instance = new Logger();

        public static Logger Instance
        {
            get { return _Instance; }
        }

        #endregion Static Variables

        #region Fields

        private readonly object _Lock = new object();
        private string _LogFile;
        private string _DebugFile;

        #endregion

        private Logger()
        {
            // Until Initialize is called again, the file is named after the process: a process
            // named pbsvc writes pbsvc.log in the program's folder.
            Initialize(Process.GetCurrentProcess().ProcessName);
        }

        #region Methods

        /// <summary>
        /// Names the log file after the application, in the folder of the running program.
        /// </summary>
        public void Initialize(string appName)
        {
            lock (_Lock)
            {
                _LogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, appName + ".log");
                // Only a debug file that is already switched on follows the new name, so debug
                // output stays off until LogToDebugFile is called.
                if (_DebugFile != null)
                    _DebugFile = Path.ChangeExtension(_LogFile, ".debug.log");
            }
        }

        /// <summary>
        /// From now on every level is also written to the debug file.
        /// </summary>
        public void LogToDebugFile()
        {
            lock (_Lock)
            {
                // ChangeExtension swaps only the last extension, so pbsvc.log becomes
                // pbsvc.debug.log; a later Initialize keeps the two names in step.
                _DebugFile = Path.ChangeExtension(_LogFile, ".debug.log");
            }
        }

        public void Error(string message) { Write("ERROR", message, null); }
        public void Error(Exception exception) { Write("ERROR", null, exception); }
        public void Error(string message, Exception exception) { Write("ERROR", message, exception); }
        public void Warn(string message) { Write("WARN", message, null); }
        public void Warn(Exception exception) { Write("WARN", null, exception); }
        public void Warn(string message, Exception exception) { Write("WARN", message, exception); }
        public void Info(string message) { Write("INFO", message, null); }
        public void Debug(string message) { Write("DEBUG", message, null); }
        public void Debug(Exception exception) { Write("DEBUG", null, exception); }
        public void Debug(string message, Exception exception) { Write("DEBUG", message, exception); }
        public void Verbose(string message) { Write("VERBOSE", message, null); }

        private void Write(string level, string message, Exception exception)
        {
            // The line is formatted before the lock is taken; a single space separates message and
            // exception only when both are given.
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}{4}{5}", DateTime.Now,
                                        System.Threading.Thread.CurrentThread.ManagedThreadId, level, message,
                                        message != null && exception != null ? " " : "",
                                        exception != null ? exception.ToString() : "");
            bool detail = level == "DEBUG" || level == "VERBOSE";
            lock (_Lock)
            {
                // I/O and access failures are swallowed so that logging never throws them to the
                // caller; the line is then lost.
                try
                {
                    if (!detail)
                        File.AppendAllText(_LogFile, line + Environment.NewLine);
                    if (_DebugFile != null)
                        File.AppendAllText(_DebugFile, line + Environment.NewLine);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        #endregion
    }
}
