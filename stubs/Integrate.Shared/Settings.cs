/*
 * Replacement, written from its callers, for the maker's shared library: not the real thing.
 * The settings file, the settings every thread of a service shares, the 8-hour limit on patient
 * fetches, and the one stop signal that the service's threads watch.
 */
using Integrate.SharedSchemas;
using Integrate.SharedSchemas.ServiceManagement;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Integrate.SharedFunctions
{
    public class FileManager
    {
        private readonly Log _log;

        public FileManager(Log log)
        {
            _log = log;
        }

        public bool DoesFileExist(string path)
        {
            bool exists = File.Exists(path);
            _log.DebugLogMessage("FileManager", $"{path} exists: {exists}");
            return exists;
        }
    }

    public class SharedSettingsWorker
    {
        private readonly Log _log;
        private readonly FileManager _fileManager;

        /// <summary>
        /// Without a file manager of its own, one is made on the same log.
        /// </summary>
        public SharedSettingsWorker(Log log, FileManager fileManager)
        {
            _log = log;
            _fileManager = fileManager ?? new FileManager(log);
        }

        /// <summary>
        /// Writes the settings file, making its folders; an existing file is kept unless overwrite is set.
        /// </summary>
        public void GeneratePmsServiceSettings(string path, MivabexServices service, int port, bool debug, string[] sites, bool overwrite)
        {
            if (_fileManager.DoesFileExist(path) && !overwrite)
            {
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var settings = new PmsServiceSettings { Service = service.ToString(), Port = port, Debug = debug, Sites = sites };
            File.WriteAllText(path, JsonConvert.SerializeObject(settings, Formatting.Indented));
        }

        /// <summary>
        /// Null when the file can't be read as settings.
        /// </summary>
        public PmsServiceSettings GetPmsServiceSettings(string path)
        {
            try
            {
                return JsonConvert.DeserializeObject<PmsServiceSettings>(File.ReadAllText(path));
            }
            catch (Exception e)
            {
                _log.LogError("SharedSettingsWorker : GetPmsServiceSettings", $"{path} can't be read as settings: {e.Message}");
                return null;
            }
        }
    }

    public class BaseGlobalSettings
    {
        private int _port;
        private bool _debug;

        public string IntegrationName { get; set; }

        public List<Site> Sites { get; set; }

        public SharedRunningChecker TheEyeChecks { get; set; }

        public void SetSites(List<Site> sites)
        {
            Sites = sites;
        }

        public void SetPort(int port)
        {
            _port = port;
        }

        public int GetPort()
        {
            return _port;
        }

        public void SetDebug(bool debug)
        {
            _debug = debug;
        }

        public bool GetDebug()
        {
            return _debug;
        }

        public void SetEyeChecker(SharedRunningChecker eyeChecker)
        {
            TheEyeChecks = eyeChecker;
        }
    }

    public class SharedRunningChecker
    {
        private readonly Log _log;
        private DateTime _patientLimiterEnd = DateTime.MinValue;

        public SharedRunningChecker(Log log)
        {
            _log = log;
        }

        /// <summary>
        /// Opens an 8-hour window in which patient fetches are refused.
        /// </summary>
        public void PatientLimiterGO()
        {
            _patientLimiterEnd = DateTime.Now.AddHours(8);
            _log.LogMessage("SharedRunningChecker", $"Patient fetches limited until {_patientLimiterEnd}");
        }

        public bool PatientLimiterChecker()
        {
            return DateTime.Now < _patientLimiterEnd;
        }

        public DateTime GetPatientLimiterEnd()
        {
            return _patientLimiterEnd;
        }
    }

    public sealed class IntegrateServiceMonitor
    {
        private ManualResetEvent _stopSignal = new ManualResetEvent(false);

        public static IntegrateServiceMonitor Instance { get; } = new IntegrateServiceMonitor();

        /// <summary>
        /// Set once the threads are told to stop.
        /// </summary>
        internal WaitHandle StopSignal => _stopSignal;

        public void Initialize()
        {
            _stopSignal = new ManualResetEvent(false);
        }

        public void NotifyAllThreads()
        {
            _stopSignal.Set();
        }
    }
}
