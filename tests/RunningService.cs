/*
 * Runs the service in the test process, as mono-service runs it, on a settings file and a stand-in
 * database that each test writes; talks to it over TCP as a client does, and reads its log.
 * The tests share the settings file and the UDP port, so they run one at a time.
 */
using Mono.Data.Sqlite;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VisionMitetoTests
{
    public class TestService : IntegrateVisionMitetoService.IntegrateVisionMitetoService
    {
        public void RunOnStart() => OnStart(new string[0]);

        public void RunOnStop() => OnStop();

        public void RunOnShutdown() => OnShutdown();
    }

    internal sealed class RunningService : IDisposable
    {
        public const string SettingsFile = "/etc/mivabex/integrate/settings/VisionMitetoSettings.json";
        public const string LogFile = "/var/log/mivabex/integrate/VisionMiteto.log";
        public const string Settings = "{\"port\": {port}, \"sites\": [\"north\", \"south\"], \"debug\": true}";
        private static int _lastPort = 17477;
        private readonly long _logStart = LogEnd;

        /// <summary>
        /// No settings text: no settings file. "{port}" in it stands for this run's own port.
        /// </summary>
        public RunningService(string settings = Settings, string data = null)
        {
            Port = Interlocked.Increment(ref _lastPort);
            WriteSettings(settings, Port);
            if (data != null)
            {
                string file = Path.GetTempFileName();
                Environment.SetEnvironmentVariable("VISOLEDB_FILE", file);
                using (var connection = new SqliteConnection($"Data Source={file};Version=3"))
                {
                    connection.Open();
                    var command = connection.CreateCommand();
                    command.CommandText = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VisionDatabase.sql")) + data;
                    command.ExecuteNonQuery();
                }
            }
            Service.RunOnStart();
        }

        public TestService Service { get; } = new TestService();

        public int Port { get; }

        /// <summary>
        /// What the log gained since this run began.
        /// </summary>
        public string Log => LogSince(_logStart);

        public static long LogEnd => File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;

        public static string LogSince(long start)
        {
            using (var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Position = start;
                return new StreamReader(stream).ReadToEnd();
            }
        }

        public static void WriteSettings(string settings, int port)
        {
            File.Delete(SettingsFile);
            if (settings != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
                File.WriteAllText(SettingsFile, settings.Replace("{port}", port.ToString()));
            }
        }

        public static bool Listens(int port)
        {
            try
            {
                new TcpClient("127.0.0.1", port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends the message, ends the sending side, and reads the reply to its end.
        /// </summary>
        public string Send(string message)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (var client = new TcpClient("127.0.0.1", Port))
                    {
                        client.Client.Send(Encoding.UTF8.GetBytes(message));
                        client.Client.Shutdown(SocketShutdown.Send);
                        return new StreamReader(client.GetStream()).ReadToEnd();
                    }
                }
                catch (SocketException) when (attempt < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// The answer of integration ts1 to one request of that type with those extra fields.
        /// </summary>
        public JToken Ask(string type, string fields = "")
        {
            string message = "{\"integrations\": [{\"_id\": \"ts1\", \"type\": \"vision\", \"username\": \"u\", \"password\": \"p\"}], " +
                $"\"request\": [{{\"request_id\": \"r1\", \"type\": \"{type}\", \"integration_id\": [\"ts1\"]{fields}}}]}}";
            return JObject.Parse(Send(message))["response"][0];
        }

        public void Dispose()
        {
            Service.RunOnStop();
        }
    }
}
