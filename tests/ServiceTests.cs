/*
 * The service's start, stop and install: the settings file decides whether it serves.
 */
using IntegrateVisionMitetoService;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Xunit;

namespace VisionMitetoTests
{
    /// <summary>
    /// Starts the service on written settings and checks from outside whether it listens, what it
    /// logs and what it writes back; a missing or bad settings file must leave nothing listening.
    /// One test runs the built assembly under mono-service as a separate process and stops it with
    /// a signal. Another checks that the installer's service name matches the service's own.
    /// </summary>
    public class ServiceTests
    {
        [Fact]
        public void ValidSettingsServeOnTheirPortUntilShutdown()
        {
            using (var service = new RunningService())
            {
                // An empty message gets an empty type and an empty response array, and debug true
                // in the settings puts DEBUG lines in the log.
                Assert.Equal("{\"type\":\"\",\"response\":[]}", service.Send("{\"integrations\": [], \"request\": []}"));
                Assert.Contains("[DEBUG]", service.Log);

                service.Service.RunOnShutdown();

                // Shutdown alone closes the port; Dispose still calls stop afterwards.
                Assert.False(RunningService.Listens(service.Port));
                Assert.Contains("Service stopping per computer shutdown", service.Log);
            }
        }

        [Fact]
        public void MissingSettingsWriteTheTemplateAndStop()
        {
            using (var service = new RunningService(settings: null))
            {
                JObject template = JObject.Parse(File.ReadAllText(RunningService.SettingsFile));
                // The template written in place of the missing file uses port 7477, so that port
                // must stay closed.
                Assert.Equal(7477, (int)template["port"]);
                Assert.Equal(new[] { "default" }, template["sites"].Values<string>());
                Assert.Matches("Settings file missing(.|\n)*Service manually stopped", service.Log);
                Assert.False(RunningService.Listens(7477));
            }
        }

        /// <summary>
        /// Port 0, an empty sites list and unfinished JSON must each be refused.
        /// </summary>
        [Theory]
        [InlineData("{\"port\": 0, \"sites\": [\"north\"]}")]
        [InlineData("{\"port\": {port}, \"sites\": []}")]
        [InlineData("{\"port\": {port}, \"sites\": [")]
        public void BadSettingsAreRefused(string settings)
        {
            using (var service = new RunningService(settings))
            {
                Assert.Matches("missing required settings(.|\n)*Service manually stopped", service.Log);
                Assert.False(RunningService.Listens(service.Port));
            }
        }

        [Fact]
        public void StopUnderMonoServiceEndsTheProcess()
        {
            // Port 17000 lies below the ports RunningService hands out, which start at 17478.
            int port = 17000;
            RunningService.WriteSettings(RunningService.Settings, port);
            string lockFile = Path.GetTempFileName();
            // The temporary file is deleted so that mono-service creates the lock file itself and
            // writes its process id into it.
            File.Delete(lockFile);
            long logStart = RunningService.LogEnd;
            Process.Start("mono-service", $"-l:{lockFile} {typeof(ProjectInstaller).Assembly.Location}").WaitForExit();
            for (int i = 0; i < 100 && !RunningService.Listens(port); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(RunningService.Listens(port));
            string pid = File.ReadAllText(lockFile).Trim();

            // kill with no signal option sends SIGTERM; the process then has up to ten seconds to
            // exit, checked through its /proc entry.
            Process.Start("kill", pid).WaitForExit();

            for (int i = 0; i < 100 && Directory.Exists("/proc/" + pid); i++)
            {
                Thread.Sleep(100);
            }
            Assert.False(Directory.Exists("/proc/" + pid));
            Assert.False(RunningService.Listens(port));
            Assert.Contains("Service manually stopped", RunningService.LogSince(logStart));
        }

        [Fact]
        public void InstallerNamesTheServiceAsItNamesItself()
        {
            ServiceInstaller installer = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single();

            Assert.Equal(new TestService().ServiceName, installer.ServiceName);
        }
    }
}
