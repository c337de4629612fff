/*
 * Runs as a Windows service. Start-up reads and checks a JSON settings file, then copies its
 * sites, port and debug flag into one shared settings object. It then starts a UDP announcer and a
 * socket server, each on its own thread, and both workers get the shared settings and the log.
 * Stopping or shutting down notifies all monitored threads, stops the socket server, and then
 * waits for both threads to finish before logging the reason.
 */
using Integrate.SharedFunctions;
using Integrate.SharedSchemas;
using Integrate.SharedSchemas.ServiceManagement;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace IntegrateVisionMitetoService
{
    public class IntegrateVisionMitetoService : ServiceBase
    {
        private Thread _udpAnnouceThread;
        private Thread _socketServerThread;
        private VisionMitetoSocketServer _visionMitetoSocketServer;
        private Log _log;
        private IContainer components;
        /// <summary>
        /// Created along with the service and passed to both workers, so they see the values set
        /// during start-up.
        /// </summary>
        private readonly VisionMitetoGlobalSettings _globalSettings = new();

        public IntegrateVisionMitetoService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            IntegrateServiceMonitor.Instance.Initialize();
            // Must run before anything is serialised, because it changes JsonConvert's global
            // defaults so that later calls use snake_case names; for example, DataSource becomes
            // data_source.
            ConfigureJsonSerialization();

            _log = new Log(
                MivabexServices.VisionMiteto,
                FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion
            );

            _log.LogMessage("OnStart", "Service starting");
            _log.LogMessage("OnStart", "Read Settings");

            string settingsFile = "C:\\Mivabex\\Integrate\\Settings\\IntegrateVisionMitetoServiceSettings.json";
            // Any OS description that contains "Unix" switches to the second settings location.
            if (Environment.OSVersion.ToString().Contains("Unix"))
            {
                settingsFile = "/etc/mivabex/integrate/settings/VisionMitetoSettings.json";
            }

            FileManager fileManager = new(_log);
            SharedSettingsWorker settingsWorker = new(_log, null);

            // When the file is missing, a blank template is written and the service stops at once,
            // before any worker thread exists.
            if (!fileManager.DoesFileExist(settingsFile))
            {
                settingsWorker.GeneratePmsServiceSettings(settingsFile, MivabexServices.VisionMiteto, Constants.PortNumber, false, ["default"], false);
                _log.LogError("IntegrateVisionMitetoService : OnStart", $"Settings file missing. A blank template has been created at {settingsFile}");
                Stop();
                return;
            }

            var settings = settingsWorker.GetPmsServiceSettings(settingsFile);
            // Start-up halts unless the settings parse, the port is at least 1 and at least one
            // site is listed; a port of 0 fails.
            if (settings is null || settings.Port < 1 || settings.Sites.Length == 0)
            {
                _log.LogError("IntegrateVisionMitetoService : OnStart", $"Settings file at {settingsFile} is missing required settings please update");
                Stop();
                return;
            }

            _globalSettings.SetSites(Integrate.SharedSchemas.Site.StringListToSiteList(settings.Sites.ToList()));
            _globalSettings.SetPort(settings.Port);
            _globalSettings.SetDebug(settings.Debug);

            // The file's debug flag takes effect only from here on, so earlier messages use the
            // log's starting setting.
            _log.SetDebug(_globalSettings.GetDebug());

            _log.LogMessage($"OnStart START :: Starting Integration Running Checker");
            SharedRunningChecker eyeChecker = new(_log);
            _globalSettings.SetEyeChecker(eyeChecker);

            _log.LogMessage("OnStart", "Starting UDP announcer");
            // Announces on UDP port 31337 under the shared integration name. Start runs on the new
            // thread, so OnStart returns without waiting for it.
            var integrateUdpAnnouncer = new SharedUdpAnnouncer(31337, _globalSettings.IntegrationName, _log, _globalSettings, null);
            _udpAnnouceThread = new Thread(integrateUdpAnnouncer.Start);
            _udpAnnouceThread.Start();

            _log.LogMessage("OnStart", "Starting SOCKET server");
            _visionMitetoSocketServer = new VisionMitetoSocketServer(_log, _globalSettings);
            _socketServerThread = new Thread(_visionMitetoSocketServer.Start);
            _socketServerThread.Start();
        }

        private void ConfigureJsonSerialization()
        {
            var settings = new JsonSerializerSettings
            {
                ContractResolver = new DefaultContractResolver
                {
                    NamingStrategy = new SnakeCaseNamingStrategy()
                }
            };

            JsonConvert.DefaultSettings = () => settings;
        }

        protected override void OnStop()
        {
            Terminate("Service manually stopped");
        }

        protected override void OnShutdown()
        {
            Terminate("Service stopping per computer shutdown");
        }

        /// <summary>
        /// Threads are told to stop and the socket server is stopped before the joins, because Join
        /// blocks until each thread ends. Threads that were never created are null and skipped, so
        /// this also works after an early return from OnStart.
        /// </summary>
        private void Terminate(string message = "Service exiting.")
        {
            IntegrateServiceMonitor.Instance.NotifyAllThreads();

            _visionMitetoSocketServer?.Stop();

            _udpAnnouceThread?.Join();
            _socketServerThread?.Join();
            _log.LogMessage("IntegrateVisionMitetoService : Terminate", message);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            ServiceName = "IntegrateVisionMitetoService";
        }
    }
}
