// Stand-in for the earlier release's Logger (outside code that cannot be had): the members the
// upgrade helper calls.

using System;
using System.IO;

namespace Melretro.Pointbackup.Shared
{
    /// <summary>
    /// Process-wide log: "&lt;appName&gt;.log" beside the program, and once LogToDebugFile is called
    /// also "&lt;appName&gt;.debug.log", which gets the debug level too.
    /// </summary>
    public sealed class Logger
    {
        private static readonly Logger _Instance = new Logger();
        private readonly object _Lock = new object();
        private string _AppName = "PBShared";
        private bool _Debug;

        public static Logger Instance
        {
            get { return _Instance; }
        }

        public void Initialize(string appName)
        {
            _AppName = appName;
        }

        public void LogToDebugFile()
        {
            _Debug = true;
        }

        public void Error(Exception exception) { Write("ERROR", exception.ToString()); }
        public void Info(string message) { Write("INFO", message); }
        public void Debug(string message) { Write("DEBUG", message); }

        private void Write(string level, string message)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}: {2}{3}", DateTime.Now, level, message, Environment.NewLine);
            string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _AppName + ".log");
            lock (_Lock)
            {
                if (level != "DEBUG")
                    File.AppendAllText(logFile, line);
                if (_Debug)
                    File.AppendAllText(Path.ChangeExtension(logFile, ".debug.log"), line);
            }
        }
    }
}
