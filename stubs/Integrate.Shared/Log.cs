/*
 * Replacement, written from its callers, for the maker's shared library: not the real thing.
 * Appends timestamped lines to one log file per service, from any thread; debug lines are written
 * only while debug is on. The file is /var/log/mivabex/integrate/<service>.log on Unix and
 * C:\Mivabex\Integrate\Logs\<service>.log on Windows.
 */
using Integrate.SharedSchemas.ServiceManagement;
using System;
using System.IO;

namespace Integrate.SharedFunctions
{
    public class Log
    {
        private static readonly object _fileLock = new object();
        private readonly string _path;
        private bool _debug;

        public Log(MivabexServices service, string version)
        {
            string folder = Path.DirectorySeparatorChar == '/' ? "/var/log/mivabex/integrate" : "C:\\Mivabex\\Integrate\\Logs";
            Directory.CreateDirectory(folder);
            _path = Path.Combine(folder, service + ".log");
            LogMessage("Log", $"{service} version {version}");
        }

        public void SetDebug(bool debug)
        {
            _debug = debug;
        }

        /// <summary>
        /// The parts are where, then the request id and integration id where there are any, then the text.
        /// </summary>
        public void LogMessage(params string[] parts)
        {
            Write("INFO", parts);
        }

        public void LogError(params string[] parts)
        {
            Write("ERROR", parts);
        }

        public void DebugLogMessage(params string[] parts)
        {
            if (_debug)
            {
                Write("DEBUG", parts);
            }
        }

        private void Write(string level, string[] parts)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {string.Join(" : ", parts)}{Environment.NewLine}";
            lock (_fileLock)
            {
                File.AppendAllText(_path, line);
            }
        }
    }
}
